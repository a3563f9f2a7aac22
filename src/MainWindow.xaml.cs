/*
 * Serves as the plug-in's single main window and as its own binding source. The gallery shows
 * ApplicationManager.Assets through the collection's default view, which the sort box orders and
 * IsShown filters by active categories. Each selection change is copied into SelectedAssets, and
 * the cart and download buttons act on that copy. The cart is kept in the settings as asset ids:
 * every change saves the ids, then rebuilds Cart from them. Downloads go through
 * ApplicationManager.MaxSceneDownloader with DownloadCompleted as their callback, which moves the
 * follow-up work back onto the window's thread.
 */
#nullable disable

using NortaRio.Data;
using NortaRio.Messages;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NortaRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the message hub, the gallery of the library, the
    /// actions on the selected assets and the cart. The window is its own binding source.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static MainWindow s_instance;

        /// <summary>
        /// The constructor is private, so this is the only way to get a window: the first read
        /// builds it and later reads return the same instance.
        /// </summary>
        public static MainWindow sharedInstance => s_instance ?? (s_instance = new MainWindow());

        /// <summary>
        /// Tells whether the window exists without building it, which reading sharedInstance would
        /// do.
        /// </summary>
        public static bool IsReady => s_instance != null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// GetDefaultView returns one shared view per collection, so the sort and filter set on
        /// AssetsView apply to the gallery bound to Assets.
        /// </summary>
        public ObservableCollection<Asset> Assets => ApplicationManager.Assets;

        /// <summary>
        /// The gallery's view of Assets: sorted and filtered here.
        /// </summary>
        private ICollectionView AssetsView => CollectionViewSource.GetDefaultView(this.Assets);

        /// <summary>
        /// The banners of the message hub, in Position order.
        /// </summary>
        public ObservableCollection<Message> Messages { get; } = new ObservableCollection<Message>();

        /// <summary>
        /// reloadCart replaces this collection rather than editing it, so bindings learn of the
        /// change through PropertyChanged.
        /// </summary>
        public ObservableCollection<Asset> Cart { get; private set; } = new ObservableCollection<Asset>();

        /// <summary>
        /// A copy of the gallery's selection, replaced on each selection change.
        /// </summary>
        public List<Asset> SelectedAssets { get; private set; } = new List<Asset>();

        public List<SortOption<Asset>> SortOptions { get; } = new List<SortOption<Asset>>();

        public FilterGroup FilterGroup { get; private set; }

        /// <summary>
        /// The name is read from the settings on each get, so the screen changes only when
        /// PropertyChanged is raised for this property or for all of them.
        /// </summary>
        public string AccountText => ApplicationManager.NeedLogin()
            ? Languages.Strings.AccountInfoLoggedOut
            : string.Format(Languages.Strings.AccountInfo, Settings.GetString("first_name") + " " + Settings.GetString("last_name"));

        private MainWindow()
        {
            this.InitializeComponent();
            // Each option sorts on one property of Asset; the options appear in the order they are
            // added here.
            this.AddSortOption(Languages.Strings.SortNewestDesc, "UploadTime", ListSortDirection.Descending);
            this.AddSortOption(Languages.Strings.SortNewestAsc, "UploadTime", ListSortDirection.Ascending);
            this.AddSortOption(Languages.Strings.SortTitleAsc, "Title", ListSortDirection.Ascending);
            this.AddSortOption(Languages.Strings.SortTitleDesc, "Title", ListSortDirection.Descending);
            this.AddSortOption(Languages.Strings.SortPopularity, "Popularity", ListSortDirection.Descending);
            this.AddSortOption(Languages.Strings.SortPurchaseDate, "PurchaseTime", ListSortDirection.Descending);
            // The filters must exist before IsShown becomes the view's filter, because IsShown
            // reads FilterGroup for every asset.
            this.ResetFilters();
            this.AssetsView.Filter = this.IsShown;
            // SortOptions is a plain List that raises no change events, so it is filled before the
            // window becomes its own DataContext.
            this.DataContext = this;
            this.Closing += (s, e) => ApplicationManager.Handle_MainWindow_Closing(this, s, e);
        }

        public void AddMessage(Message message)
        {
            // The new message goes after every message with the same or a lower Position, so equal
            // positions keep their arrival order: with positions 1, 3, 3, 5, a new 3 is inserted
            // at index 3.
            int index = 0;
            while (index < this.Messages.Count && this.Messages[index].Position <= message.Position)
            {
                index++;
            }
            this.Messages.Insert(index, message);
        }

        /// <summary>
        /// Rebuilds the cart from the ids that the settings hold.
        /// </summary>
        public void reloadCart()
        {
            // Keeps the stored order, and drops ids with no loaded asset as well as assets already
            // owned, so a bought item leaves the cart on the next rebuild.
            this.Cart = new ObservableCollection<Asset>(Settings.GetCart()
                .Select(id => this.Assets.FirstOrDefault(a => a.Id == id))
                .Where(a => a != null && !a.IsOwned));
            this.RaisePropertyChanged(nameof(this.Cart));
            this.AssetsView.Refresh();
        }

        public void RaiseAllPropertysChanged()
        {
            // An empty name tells WPF bindings that all of the window's properties changed.
            this.RaisePropertyChanged(string.Empty);
        }

        private void RaisePropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void AddSortOption(string label, string property, ListSortDirection direction)
        {
            SortOption<Asset> option = new SortOption<Asset>(property, label);
            option.addSimplePropertyDescription(property, direction);
            this.SortOptions.Add(option);
        }

        private void ResetFilters()
        {
            // A new group with new Filter objects replaces the old one, and that is what clears
            // every active filter; the group and category ids are read from the settings at each
            // reset.
            this.FilterGroup = new FilterGroup(Settings.GetLong("group_id_product"), Languages.Strings.FilterPanelHeadline, new ObservableCollection<Filter>
            {
                new Filter(new Catag() { Id = Settings.GetLong("cat_id_posed"), Name = Languages.Strings.FilterPosed }),
                new Filter(new Catag() { Id = Settings.GetLong("cat_id_rigged"), Name = Languages.Strings.FilterRigged }),
                new Filter(new Catag() { Id = Settings.GetLong("cat_id_animated"), Name = Languages.Strings.FilterAnimated })
            });
            // Moves bindings from the old group to the new one.
            this.RaisePropertyChanged(nameof(this.FilterGroup));
        }

        /// <summary>
        /// With active filters, an asset is shown when it is in one of their categories.
        /// </summary>
        private bool IsShown(object item)
        {
            Asset asset = (Asset)item;
            // With no active filter every asset shows; otherwise any match is enough: with Posed
            // and Rigged both active, an asset that is only in Rigged still shows.
            return !this.FilterGroup.HasActiveFilters
                || this.FilterGroup.Filters.Any(f => f.IsActive && asset.Categories.Any(c => c.Id == f.Category.Id));
        }

        private void SaveCart()
        {
            // Saving and then rebuilding makes Cart a new collection that drops owned or unknown
            // assets.
            Settings.SetCart(this.Cart);
            Settings.Save();
            this.reloadCart();
        }

        /// <summary>
        /// Runs on the download's thread: on the window's, the library's state is read again from
        /// disk once no download is running (a bundle brings the assets that it holds), else the
        /// gallery is refreshed.
        /// </summary>
        private void DownloadCompleted()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                // The downloader lowers its count before this callback runs, and the count is read
                // only when the queued work runs; with two downloads, the first to end sees 1 and
                // refreshes the view, and the last sees 0 and reloads the assets.
                if (ApplicationManager.MaxSceneDownloader.DownloadingCount == 0)
                {
                    ApplicationManager.UpdateAssets();
                }
                else
                {
                    this.AssetsView.Refresh();
                }
            });
        }

        #region Actions

        private void AdsBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            // The browser's DataContext is its AdsMessage, whose command receives the browser once
            // it has loaded.
            WebBrowser browser = (WebBrowser)sender;
            ((AdsMessage)browser.DataContext).LoadedCommand.Execute(browser);
        }

        private void cbSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing first makes the chosen option replace the previous sort instead of adding
            // to it.
            this.AssetsView.SortDescriptions.Clear();
            // The box selects its first option while the window is built, before the options are there.
            if (this.cbSort.SelectedItem is SortOption<Asset> option)
            {
                foreach (SortDescription description in option.SortDescriptions)
                {
                    this.AssetsView.SortDescriptions.Add(description);
                }
            }
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // The view runs IsShown again only when refreshed, so every click on a filter
            // refreshes it.
            this.AssetsView.Refresh();
        }

        private void btnFilterReset_Click(object sender, RoutedEventArgs e)
        {
            // The new group has no active filter, so the refresh shows every asset again.
            this.ResetFilters();
            this.AssetsView.Refresh();
        }

        private void gallery_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItems is copied, so SelectedAssets stays the same until the next selection
            // event.
            this.SelectedAssets = this.gallery.SelectedItems.Cast<Asset>().ToList();
            this.RaisePropertyChanged(nameof(this.SelectedAssets));
        }

        private void btnAddToCart_Click(object sender, RoutedEventArgs e)
        {
            // Owned assets and assets already in the cart are skipped, so repeated clicks add no
            // duplicates.
            foreach (Asset asset in this.SelectedAssets.Where(a => !a.IsOwned && !this.Cart.Contains(a)))
            {
                this.Cart.Add(asset);
            }
            this.SaveCart();
        }

        private void btnRemoveFromCart_Click(object sender, RoutedEventArgs e)
        {
            // Each cart row's remove button carries its asset in Tag.
            this.Cart.Remove((Asset)((Button)sender).Tag);
            this.SaveCart();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // Only owned assets not yet on disk start a download; DownloadAsset's return value,
            // null when a download cannot start, is not checked here.
            foreach (Asset asset in this.SelectedAssets.Where(a => a.IsOwned && !a.IsLocal))
            {
                ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, false, this.DownloadCompleted);
            }
        }

        private void btnDownloadAndImport_Click(object sender, RoutedEventArgs e)
        {
            foreach (Asset asset in this.SelectedAssets.Where(a => a.IsOwned))
            {
                // A local asset is merged at once; any other asset is merged by the downloader
                // after its download, because autoImport is true.
                if (asset.IsLocal)
                {
                    ApplicationManager.MaxSceneDownloader.ImportAsset(asset);
                }
                else
                {
                    ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, true, this.DownloadCompleted);
                }
            }
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // Assets that are not owned or not on disk are skipped without notice.
            foreach (Asset asset in this.SelectedAssets.Where(a => a.IsOwned && a.IsLocal))
            {
                ApplicationManager.MaxSceneDownloader.ImportAsset(asset);
            }
        }

        private async void btnCheckout_Click(object sender, RoutedEventArgs e)
        {
            // The checkout URL is opened only when the cart was handed over and a URL came back.
            if (await ApplicationManager.CheckoutCart(this.Cart))
            {
                string url = await ApplicationManager.GetCheckoutUrl();
                if (url != null)
                {
                    Process.Start(url);
                }
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Unspecified opens the first tab, and ShowDialog blocks until that window closes.
            new LoginWindow(SettingsTabs.Unspecified).ShowDialog();
        }

        #endregion
    }
}
