using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalvoLor.Launcher.Services;

/// <summary>Controller mode: while it is on, the first game controller (XInput) moves the keyboard
/// focus with the d-pad or left stick and clicks the focused control with A, while the launcher is the
/// active window.</summary>
public static class ControllerNavigation
{
    private const ushort DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008, ButtonA = 0x1000;
    private const short StickDeadZone = 16000;

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int userIndex, out XInputState state);

    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private static ushort _previous;

    static ControllerNavigation() => Timer.Tick += (_, _) => Poll();

    public static void Start()
    {
        if (AppState.Settings.ControllerMode) Timer.Start();
    }

    public static void Stop() => Timer.Stop();

    public static void Toggle()
    {
        AppState.Settings.ControllerMode = !AppState.Settings.ControllerMode;
        AppState.Save();
        if (AppState.Settings.ControllerMode) Start(); else Stop();
    }

    private static void Poll()
    {
        XInputState s;
        try { if (XInputGetState(0, out s) != 0) { _previous = 0; return; } }
        catch (DllNotFoundException) { Stop(); return; }
        // The left stick counts as the d-pad once it is past the dead zone.
        var buttons = (ushort)(s.Buttons
            | (s.ThumbLY > StickDeadZone ? DpadUp : 0) | (s.ThumbLY < -StickDeadZone ? DpadDown : 0)
            | (s.ThumbLX < -StickDeadZone ? DpadLeft : 0) | (s.ThumbLX > StickDeadZone ? DpadRight : 0));
        // Only newly pressed buttons act, so holding one moves or clicks once.
        var pressed = (ushort)(buttons & ~_previous);
        _previous = buttons;
        // Presses only act while the launcher is the active window, not while a game has the focus.
        if (pressed == 0 || !MainWindow.Instance.IsActive) return;
        var focused = Keyboard.FocusedElement as UIElement;
        if (focused is null)
        {
            MainWindow.Instance.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            return;
        }
        if ((pressed & DpadUp) != 0) focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
        else if ((pressed & DpadDown) != 0) focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
        else if ((pressed & DpadLeft) != 0) focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Left));
        else if ((pressed & DpadRight) != 0) focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
        else if ((pressed & ButtonA) != 0)
        {
            // As a mouse click does: a toggle flips (a radio button checks), then Click is raised.
            if (focused is RadioButton radio) radio.IsChecked = true;
            else if (focused is ToggleButton toggle) toggle.IsChecked = toggle.IsChecked != true;
            if (focused is ButtonBase button) button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }
}
