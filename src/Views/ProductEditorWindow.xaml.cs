/*
 * Edits a single product in a modal dialog, filling the form from a Product (or a blank one) and
 * building a new Product from the fields when saving. The barcode that was loaded is kept as the
 * key for saving, deleting and clash checks. A picture change is only recorded while editing and
 * is applied after the product is saved, under the saved barcode. For a new product, a catalog
 * name and price suggestion can be fetched for the barcode. ProductRow wraps a Product with
 * display strings for list rows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views
{
    public partial class ProductEditorWindow : Window
    {
        /// <summary>
        /// Set on save to the built product and on delete to null, so the caller can tell the two
        /// apart once DialogResult is true.
        /// </summary>
        public Product? Result { get; private set; }

        /// <summary>
        /// Null for a new product, which makes the save clash check always run and blocks delete.
        /// </summary>
        private readonly string? _originalBarcode;
        private readonly bool _isNew;
        /// <summary>
        /// Kept only so the save can decide whether to carry over FavoriteSort.
        /// </summary>
        private readonly Product _original;
        private readonly PictureUi.Picker _picture;
        private Services.Suggestion? _suggestion;

        // Resmin niyeti — kaydettiğin anda uygulanır.
        private string? _pictureFile;       // seçilen dosya
        /// <summary>
        /// Picking a file and removing the picture clear each other, so at most one of these two
        /// takes effect on save.
        /// </summary>
        private bool _pictureRemoved;       // mevcut resmi kaldır

        public ProductEditorWindow(Product? product, bool isNew)
        {
            InitializeComponent();
            _isNew = isNew;

            var p = product ?? new Product();
            _original = p;

            // The index maps true to 1, false to 2 and null to 0; the save reverses this mapping.
            DomesticBox.SelectedIndex = p.Domestic switch { true => 1, false => 2, _ => 0 };
            QuickBox.IsChecked = p.IsFavorite;

            _originalBarcode = isNew ? null : p.Barcode;
            HeaderText.Text = isNew ? "Yeni ürün" : "Ürünü düzenle";

            BarcodeBox.Text = p.Barcode;
            NameBox.Text = p.Name;
            // A zero price leaves the box empty instead of showing a zero amount.
            PriceBox.Text = p.PriceKurus > 0 ? Fmt.Plain(p.PriceKurus) : "";
            OldPriceBox.Text = (p.OldPriceKurus ?? 0) > 0 ? Fmt.Plain(p.OldPriceKurus!.Value) : "";
            StockBox.Text = p.Stock.ToString();
            UnitBox.SelectedIndex = p.Unit == "kg" ? 1 : 0;
            VatBox.SelectedIndex = p.VatRate switch { 1 => 1, 10 => 2, 20 => 3, _ => 0 };
            // Extra barcodes are shown one per line; the save splits on CR and LF and drops blank
            // or whitespace-only lines.
            ExtraBox.Text = string.Join(Environment.NewLine, p.ExtraBarcodes);

            DeleteButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;

            // Resim — hazır component.
            _picture = new PictureUi.Picker(64, "Resim", () => OnPickPicture(this, new RoutedEventArgs()));
            PictureHost.Content = _picture.View;
            // An existing image is looked up only for an existing product, because a new one has
            // no stored barcode yet.
            var existing = _originalBarcode == null ? null : ProductImages.Get(_originalBarcode);
            _picture.Show(existing);
            RemovePictureButton.Visibility = existing == null ? Visibility.Collapsed : Visibility.Visible;

            // Birim kg ise kısa bir ipucu göster.
            UnitBox.SelectionChanged += (_, _) =>
                KgHint.Visibility = UnitBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Sets the hint once for the loaded unit, since the handler above only fires on later
            // changes.
            KgHint.Visibility = UnitBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

            Loaded += async (_, _) =>
            {
                // Focus goes to the first empty field among barcode, name and price, in that
                // order.
                if (BarcodeBox.Text.Length == 0) BarcodeBox.Focus();
                else if (NameBox.Text.Length == 0) NameBox.Focus();
                else PriceBox.Focus();

                // Yalnız yeni kayıtta: barkod var, ad boşsa öneri getir.
                if (_isNew && BarcodeBox.Text.Length > 0 && NameBox.Text.Length == 0)
                    await SuggestAsync();
            };
        }

        // ---- Resim ----

        private void OnPickPicture(object sender, RoutedEventArgs e)
        {
            var file = PictureUi.PickFile(this, "Ürün resmi");
            if (file == null) return;

            // A file that cannot be previewed is rejected here, so the recorded file is always one
            // that could be opened at pick time.
            var preview = ProductImages.Preview(file);
            if (preview == null) { ErrorText.Text = "Bu dosya açılamadı. PNG, JPG, BMP veya GIF seçin."; return; }

            ErrorText.Text = "";
            _pictureFile = file;
            _pictureRemoved = false;

            _picture.Show(preview);
            RemovePictureButton.Visibility = Visibility.Visible;
        }

        private void OnRemovePicture(object sender, RoutedEventArgs e)
        {
            _pictureFile = null;
            _pictureRemoved = true;
            // Only the preview is cleared now; the stored image is removed on save.
            _picture.Show(null);
            RemovePictureButton.Visibility = Visibility.Collapsed;
        }

        // ---- Öneri ----

        private async void OnSuggestClick(object sender, RoutedEventArgs e) => await SuggestAsync();

        private void OnGenerateCode(object sender, RoutedEventArgs e)
        {
            // The suggestion panel is hidden because it described the barcode that has just been
            // replaced.
            BarcodeBox.Text = ProductRepository.NextInternalCode();
            SuggestionBox.Visibility = Visibility.Collapsed;
            NameBox.Focus();
        }

        private async System.Threading.Tasks.Task SuggestAsync()
        {
            // The button is disabled while the lookup runs, so repeated clicks cannot start
            // overlapping requests.
            var code = BarcodeBox.Text.Trim();
            if (code.Length == 0) return;

            SuggestButton.IsEnabled = false;
            SuggestButton.Content = "Aranıyor…";
            _suggestion = await Services.CatalogService.SuggestAsync(code);
            SuggestButton.IsEnabled = true;
            SuggestButton.Content = "İnternetten öner";

            SuggestionBox.Visibility = Visibility.Visible;
            // The price part is added only when the suggestion has a positive price.
            SuggestionText.Text = _suggestion == null
                ? "Bu barkod için öneri bulunamadı; bilgileri elle girin."
                : $"{_suggestion.Name}{(_suggestion.PriceKurus > 0 ? $"  ·  Önerilen fiyat: {Fmt.Tl(_suggestion.PriceKurus!.Value)}" : "")}";

            // Ad boşsa öneri doğrudan uygulanır.
            // Fiyat boşken de doldurur; biri oradayken dokunmaz.
            if (_suggestion != null && NameBox.Text.Trim().Length == 0)
                OnUseSuggestion(this, new RoutedEventArgs());
        }

        private void OnUseSuggestion(object sender, RoutedEventArgs e)
        {
            // Replaces the name every time, but writes the price only when the current price
            // parses to null or zero, so a typed price is kept.
            if (_suggestion == null) return;
            NameBox.Text = _suggestion.Name;
            if ((_suggestion.PriceKurus ?? 0) > 0 && (Fmt.ParseTl(PriceBox.Text) ?? 0) == 0)
                PriceBox.Text = Fmt.Plain(_suggestion.PriceKurus!.Value);
            PriceBox.Focus();
            PriceBox.SelectAll();
        }

        // ---- Kaydet / sil ----

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var barcode = BarcodeBox.Text.Trim();
            var name = NameBox.Text.Trim();
            var price = Fmt.ParseTl(PriceBox.Text);
            var oldPrice = Fmt.ParseTl(OldPriceBox.Text);

            // The checks run in order and stop at the first failure, so only one error message is
            // shown at a time.
            if (barcode.Length == 0 || name.Length == 0) { ErrorText.Text = "Barkod ve ürün adı gerekli."; return; }
            if (price == null) { ErrorText.Text = "Satış fiyatı geçersiz."; return; }
            // An empty stock box counts as 0; any other text must be a whole number.
            if (!int.TryParse(StockBox.Text.Trim().Length == 0 ? "0" : StockBox.Text.Trim(), out var stock))
            { ErrorText.Text = "Stok bir tam sayı olmalı."; return; }

            // Barkod değiştirildiyse başkasıyla çakışmasın.
            if (barcode != _originalBarcode)
            {
                // A match counts as a clash only when its main barcode equals the entered one
                // exactly.
                var clash = ProductRepository.Find(barcode);
                if (clash != null && clash.Barcode == barcode)
                { ErrorText.Text = $"Bu barkod zaten kayıtlı: {clash.Name}"; return; }
            }

            // OldPriceKurus becomes null when it is zero or does not parse. FavoriteSort is kept
            // only if the product was a favorite and still is; for example, a favorite with sort 5
            // that stays checked keeps 5, while a newly checked one gets 0.
            var product = new Product
            {
                Barcode = barcode,
                Name = name,
                PriceKurus = price.Value,
                OldPriceKurus = (oldPrice ?? 0) > 0 ? oldPrice : null,
                Stock = stock,
                Unit = (UnitBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "adet",
                VatRate = int.Parse((VatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0"),
                ExtraBarcodes = ExtraBox.Text
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
                Domestic = DomesticBox.SelectedIndex switch { 1 => true, 2 => false, _ => null },
                IsFavorite = QuickBox.IsChecked == true,
                FavoriteSort = (QuickBox.IsChecked == true && _original.IsFavorite) ? _original.FavoriteSort : 0,
            };

            // The old barcode is passed so the stored record can be found even when the barcode
            // was changed.
            ProductRepository.Save(product, _originalBarcode);

            // Resim artık ürünü biliyor — kaydı yaptığımız yer burası.
            try
            {
                // The picture is saved under the new barcode, so a renamed product keeps a new or
                // removed picture under its current key.
                if (_pictureFile != null) ProductImages.SetFromFile(product.Barcode, _pictureFile);
                else if (_pictureRemoved) ProductImages.Remove(product.Barcode);
            }
            catch (Exception)
            {
                // Ürünün kendisi kaydoldu; resim olmasa da editör kapansın.
            }

            Result = product;
            DialogResult = true;
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            // A new product has no stored record, so there is nothing to delete.
            if (_originalBarcode == null) return;
            if (MessageBox.Show(this, $"{NameBox.Text} silinsin mi?", "Talrivo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ProductRepository.Delete(_originalBarcode);
            Result = null;   // silindi
            DialogResult = true;
        }
    }

    /// <summary>Ürün listesindeki satır — hesap burada, XAML sadece gösterir.</summary>
    public sealed class ProductRow
    {
        public ProductRow(Product p) => Product = p;
        public Product Product { get; }
        public string Barcode => Product.Barcode;
        public string Name => Product.Name;
        public string PriceText => Fmt.Tl(Product.PriceKurus) + (Product.IsWeighed ? "/kg" : "");
        public string OldPriceText => (Product.OldPriceKurus ?? 0) > 0 ? Fmt.Tl(Product.OldPriceKurus!.Value) : "";
        public int Stock => Product.Stock;
        public string Unit => Product.Unit;
        public string VatText => "%" + Product.VatRate;
        public string DomesticText => Product.IsDomestic ? "Yerli" : "";
        public string QuickText => Product.IsFavorite ? "★" : "";
        /// <summary>
        /// UpdatedAt is converted to local time and shown as day.month.year hours:minutes.
        /// </summary>
        public string UpdatedText => Fmt.Local(Product.UpdatedAt).ToString("dd.MM.yyyy HH:mm");
    }
}
