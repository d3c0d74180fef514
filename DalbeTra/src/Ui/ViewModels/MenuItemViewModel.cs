/*
 * Base menu entry with a name, icon, command and child entries. LoadedCommand calls the
 * overridable LazyLoad the first time it runs and does nothing afterwards.
 */
using System.Collections.ObjectModel;

namespace DalbeTra.Ui.ViewModels
{
    using System.Windows.Media;

    public class MenuItemViewModel : BaseViewModel
    {
        public MenuItemViewModel()
        {
            LoadedCommand = new RelayCommand(LazyLoadIfNotAlreadyLoaded);
        }

        public string Name { get; set; }
        public ObservableCollection<MenuItemViewModel> SubMenus { get; } = new ObservableCollection<MenuItemViewModel>();
        public RelayCommand Action { get; set; }
        public Brush Icon { get; set; }

        public RelayCommand LoadedCommand { get; }

        protected virtual void LazyLoad() { }

        /// <summary>
        /// Set before LazyLoad runs, so a load that throws is not retried.
        /// </summary>
        private bool hasBeenLazyLoaded;
        private void LazyLoadIfNotAlreadyLoaded()
        {
            if (hasBeenLazyLoaded)
            {
                return;
            }

            hasBeenLazyLoaded = true;
            LazyLoad();
        }
    }
}
