using AppKit;

/// <summary>
/// Shows a message in an alert over a window; true when the user answers with the first button.
/// </summary>
public static class AlertPresenter
{
    public static bool Show(NSWindow window, string message, string buttonTitle = null, NSAlertStyle style = NSAlertStyle.Warning)
    {
        NSAlert alert = new NSAlert { MessageText = message, AlertStyle = style };
        if (buttonTitle != null) alert.AddButton(buttonTitle);
        return alert.RunModal() == NSAlert.FirstButtonReturn;
    }
}
