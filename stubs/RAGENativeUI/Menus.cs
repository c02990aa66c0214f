// Stand-in for the RAGENativeUI menu library: a menu pool, a menu and a checkbox item. An open menu
// is printed; the frontend up/down controls or arrow keys move the selection, the accept control or
// Enter activates it.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rage;
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool Checked);

    public sealed class MenuPool
    {
        private readonly List<UIMenu> _menus = new List<UIMenu>();

        public void Add(UIMenu menu) => _menus.Add(menu);

        /// <summary>
        /// Only handles input for open menus and draws nothing in this stub; RAGENativeUI's
        /// ProcessMenus also draws them on screen.
        /// </summary>
        public void ProcessMenus()
        {
            foreach (UIMenu menu in _menus.Where(m => m.Visible)) menu.ProcessInput();
        }
    }

    public sealed class UIMenu
    {
        private readonly List<UIMenuItem> _items = new List<UIMenuItem>();
        private bool _visible;
        private int _selected;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public string Title { get; }

        public string Subtitle { get; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (value == _visible) return;
                _visible = value;
                Sim.Print("menu", value
                    ? $"{Title}: {Subtitle}: " + string.Join(", ", _items.Select((item, i) => (i == _selected ? "> " : "") + item.Describe()))
                    : Title + " closed");
            }
        }

        public void AddItem(UIMenuItem item) => _items.Add(item);

        /// <summary>
        /// There is no back or cancel control here, so a menu closes only when Visible is set
        /// false; in RAGENativeUI the back control closes it.
        /// </summary>
        internal void ProcessInput()
        {
            if (_items.Count == 0) return;
            int move = Game.IsControlJustPressed(0, GameControl.FrontendDown) || Game.IsKeyDown(Keys.Down) ? 1
                : Game.IsControlJustPressed(0, GameControl.FrontendUp) || Game.IsKeyDown(Keys.Up) ? -1 : 0;
            if (move != 0)
            {
                _selected = (_selected + move + _items.Count) % _items.Count;
                Sim.Print("menu", "Selected " + _items[_selected].Describe());
            }
            if (Game.IsControlJustPressed(0, GameControl.FrontendAccept) || Game.IsKeyDown(Keys.Enter))
                _items[_selected].Activate();
        }
    }
}

namespace RAGENativeUI.Elements
{
    public class UIMenuItem
    {
        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; }

        public string Description { get; }

        internal virtual string Describe() => Text;

        internal virtual void Activate() { }
    }

    public sealed class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description) { Checked = check; }

        public bool Checked { get; set; }

        public event ItemCheckboxEvent CheckboxEvent;

        internal override string Describe() => (Checked ? "[x] " : "[ ] ") + Text;

        internal override void Activate()
        {
            Checked = !Checked;
            Sim.Print("menu", Describe());
            CheckboxEvent?.Invoke(this, Checked);
        }
    }
}
