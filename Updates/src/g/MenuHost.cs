using AppKit;

namespace g
{
    /// <summary>
    /// Owns a menu whose items the subclass builds when the menu is first asked for.
    /// </summary>
    public abstract class MenuHost
    {
        private readonly NSMenu menu = new NSMenu();
        private bool built;

        public NSMenu GetMenu()
        {
            if (!this.built)
            {
                this.built = true;
                this.RebuildMenu();
            }
            return this.menu;
        }

        protected abstract void RebuildMenu();

        protected void SetItems(NSMenuItem[] items)
        {
            this.menu.Items.Clear();
            this.menu.Items.AddRange(items);
        }
    }
}
