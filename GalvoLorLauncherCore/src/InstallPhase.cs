/*
 * Lists the install steps, from checking through downloading to done.
 */
namespace GalvoLor.Launcher.Core;

public enum InstallPhase { Checking, Downloading, Applying, Verifying, Cleaning, Done }
