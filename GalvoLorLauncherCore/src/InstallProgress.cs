/*
 * Declares the progress record for an installation: phase, byte and file counts, throughput and
 * current file.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using GalvoLor.Shared;
namespace GalvoLor.Launcher.Core;

public sealed record InstallProgress(
    InstallPhase Phase, long BytesDone, long BytesTotal, int FilesDone, int FilesTotal,
    double BytesPerSecond, string CurrentFile);
