/*
 * Runs an NSAlert modally, with one button per string in the given order, blocking until it is
 * dismissed; it then returns an already completed task.
 */
using System.Threading.Tasks;
using AppKit;

namespace Updates
{
    public static class DialogService
    {
        public static Task ShowMessageAsync(NSWindow window, string message, string[] buttons)
        {
            NSAlert alert = new NSAlert { MessageText = message };
            foreach (string button in buttons) alert.AddButton(button);
            alert.RunModal();
            return Task.CompletedTask;
        }
    }
}
