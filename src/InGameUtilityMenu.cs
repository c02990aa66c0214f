using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using WestCoastCallouts.Systems;

namespace WestCoastCallouts
{
    /// <summary>
    /// The in-game utility menu. The menu key, or the menu button when controller bindings are on,
    /// opens and closes it; its checkbox starts or stops the city-life system.
    /// </summary>
    internal static class InGameUtilityMenu
    {
        private static MenuPool _pool;
        private static UIMenu _menu;
        private static UIMenuCheckboxItem _cityLifeItem;

        /// <summary>
        /// Called by Main's menu fiber once a frame.
        /// </summary>
        public static void Tick()
        {
            if (_pool == null)
            {
                _pool = new MenuPool();
                _menu = new UIMenu(VersionInfo.PluginName, LocalizationManager.T("Utility menu", "Hilfsmenü"));
                _cityLifeItem = new UIMenuCheckboxItem(
                    LocalizationManager.T("City life", "Stadtleben"),
                    LivingLosSantosManager.IsRunning,
                    LocalizationManager.T("Traffic, pedestrians and emergency units around you", "Verkehr, Passanten und Einsatzfahrzeuge in deiner Nähe"));
                _cityLifeItem.CheckboxEvent += (sender, isChecked) =>
                {
                    if (isChecked) LivingLosSantosManager.Start();
                    else LivingLosSantosManager.Stop();
                };
                _menu.AddItem(_cityLifeItem);
                _pool.Add(_menu);
            }

            if (Game.IsKeyDown(PluginConfig.MenuKey) ||
                (PluginConfig.EnableControllerBindings && Game.IsControlJustPressed(0, PluginConfig.MenuController)))
            {
                _cityLifeItem.Checked = LivingLosSantosManager.IsRunning;
                _menu.Visible = !_menu.Visible;
            }

            _pool.ProcessMenus();
        }
    }
}
