/*
 * Produces reference images of the app: WriteUi renders each main screen and the shell window into
 * PNG files, and Write saves sample label and receipt images along with the current settings and
 * the logo size. WriteUi first copies the database into the temp folder, hands that path to Db and
 * seeds demo products and customers, so the screens have content to show. Each screen is built in
 * an off-screen window and passed to Snap, which waits for the dispatcher to settle, paints the
 * window background, renders the content and closes the window. Write builds its images directly
 * from LabelRenderer and ReceiptPrinter, without any window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Views;
using Newtonsoft.Json;

namespace Talrivo.Desktop.Printing
{
    /// <summary>
    /// Etiket, fiş ve ekranların görüntülerini bir klasöre PNG olarak yazar.
    /// </summary>
    internal static class PrintDump
    {
        /// <summary>Ekrandaki sayfaları görünmeyen bir pencerede çizip PNG olarak kaydeder.</summary>
        public static void WriteUi(string folder)
        {
            Directory.CreateDirectory(folder);
            // Gerçek veritabanına dokunmamak için geçici bir kopya kullanılır
            var demo = Path.Combine(Path.GetTempPath(), "talrivo-ui-demo.db");
            // SQLite keeps recent changes in the -wal and -shm side files, so all three files are
            // copied to keep the copy consistent. An old copy is deleted first because File.Copy
            // does not overwrite, and deleting it even when the source side file is absent stops a
            // stale side file from pairing with the new main file.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var target = demo + suffix;
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                if (File.Exists(Db.FilePath + suffix))
                {
                    File.Copy(Db.FilePath + suffix, target);
                }
            }
            // Db is given the copy's path and initialized before SeedDemo, so the demo rows are
            // added to the copy.
            Db.UseFile(demo);
            Db.Initialize();
            SeedDemo();

            AppSettings.Current.SoundsEnabled = false;
            // Each builder runs only when its turn in the loop comes, so the views are built after
            // seeding, and the label queue is filled just before LabelsView is created.
            foreach (var (screen, build) in new (string name, Func<FrameworkElement> view)[]
            {
                ("satis", () =>
                {
                    var view = new SalesView();
                    foreach (var product in ProductRepository.Search(null, 3))
                    {
                        view.AddProduct(product, product.IsWeighed ? 750 : 2000);
                    }
                    return view;
                }),
                ("veresiye", () => new CustomersView()),
                ("urunler", () => new ProductsView()),
                ("yazicilar", () => new PrintersView()),
                ("etiketler", () =>
                {
                    foreach (var product in ProductRepository.Search(null, 3))
                    {
                        LabelQueue.Add(LabelItem.From(product, 1));
                    }
                    return new LabelsView();
                }),
                ("tasarimci", () => new DesignerView()),
            })
            {
                // The window sits at -20000,-20000 with no taskbar entry and no activation, so it
                // renders without appearing on screen. The PageBg and UiFont resources give it the
                // app's background and font, and FindResource throws if either is missing.
                Snap(new Window
                {
                    Width = 916, Height = 640, Left = -20000, Top = -20000,
                    WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
                    Background = (System.Windows.Media.Brush)Application.Current.FindResource("PageBg"),
                    FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("UiFont"),
                    Content = build(),
                }, Path.Combine(folder, "ekran-" + screen + ".png"));
            }
            foreach (var collapsed in new[] { false, true })
            {
                // NavCollapsed is set before each ShellWindow is constructed, giving one image for
                // each menu width.
                AppSettings.Current.NavCollapsed = collapsed;
                Snap(new ShellWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false },
                    Path.Combine(folder, collapsed ? "ekran-menu-dar.png" : "ekran-menu-genis.png"));
            }
        }

        /// <summary>
        /// Pencereyi gösterir, içeriğini PNG olarak kaydeder ve kapatır.
        /// </summary>
        private static void Snap(Window window, string path)
        {
            window.Show();
            // Invoking an empty action at ApplicationIdle priority returns only after the
            // dispatcher has run the queued layout and render work, so ActualWidth and
            // ActualHeight hold real sizes.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var visual = (FrameworkElement)window.Content;
            // Zemin çizilmezse arka plan şeffaf kalır.
            var bmp = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var backdrop = new System.Windows.Media.DrawingVisual();
            using (var dc = backdrop.RenderOpen())
            {
                dc.DrawRectangle(window.Background, null, new Rect(0, 0, visual.ActualWidth, visual.ActualHeight));
            }
            // Order matters: the background rectangle is rendered first and the content is drawn
            // on top of it.
            bmp.Render(backdrop);
            bmp.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (var file = File.Create(path))
            {
                encoder.Save(file);
            }
            // The window is closed after the file is written, so each window lives for one capture
            // only.
            window.Close();
        }

        /// <summary>Ekran görüntüleri için örnek ürün ve müşteri verisi ekler.</summary>
        private static void SeedDemo()
        {
            // The first price is 1000L, which makes the tuple's middle element long, so the later
            // int prices widen to it.
            var items = new[]
            {
                ("Ekmek", 1000L, "adet"),
                ("Yarım ekmek", 750, "adet"),
                ("Simit", 1500, "adet"),
                ("Su 5 L", 4500, "adet"),
                ("Su 0,5 L", 1000, "adet"),
                ("Ayran 300 ml", 2000, "adet"),
                ("Yumurta 10'lu", 9500, "adet"),
                ("Domates", 4990, "kg"),
                ("Poşet", 100, "adet"),
            };
            string photoProduct = null;
            foreach (var (name, price, unit) in items)
            {
                var product = new Product
                {
                    Barcode = ProductRepository.NextInternalCode(),
                    Name = name,
                    PriceKurus = price,
                    Unit = unit,
                    VatRate = 1,
                    Stock = 2,
                    IsFavorite = true,
                };
                ProductRepository.Save(product, null);
                // ??= assigns only while the value is null, so only the first product's barcode is
                // kept; that product later receives the drawn picture.
                photoProduct ??= product.Barcode;
            }
            // İlk ürüne örnek bir fotoğraf çizilir
            var picture = Path.Combine(Path.GetTempPath(), "talrivo-demo-picture.png");
            // Draws two nested rounded rectangles on a 128×128 bitmap, saves it as a PNG in the
            // temp folder, then attaches it to the first product.
            var drawing = new System.Windows.Media.DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 176, 92)), null,
                    new Rect(8, 40, 112, 56), 28, 28);
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(201, 133, 53)), null,
                    new Rect(20, 52, 88, 32), 16, 16);
            }
            var render = new RenderTargetBitmap(128, 128, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            render.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            using (var file = File.Create(picture))
            {
                encoder.Save(file);
            }
            ProductImages.SetFromFile(photoProduct, picture);

            // Save returns the stored customer, whose Id is used for the debt entry; the second
            // customer gets no debt entry.
            var customerId = CustomerRepository.Save(new Customer
            {
                Name = "Ahmet Yılmaz",
                Phone = "0532 000 00 00",
            }).Id;
            CustomerRepository.AddDebt(customerId, 24550, "Devreden borç");
            CustomerRepository.Save(new Customer
            {
                Name = "Ayşe Demir",
                Phone = "0555 000 00 00",
            });
        }

        /// <summary>Örnek etiket ve fiş görüntülerini, ayarları ve logo bilgisini klasöre yazar.</summary>
        public static void Write(string folder)
        {
            Directory.CreateDirectory(folder);
            var sample = LabelItem.Sample();
            // Each size gets a fresh layout from LabelLayouts.Create, independent of the stored
            // templates, and every size is rendered with the same sample item.
            foreach (var (name, width, height) in new[] { ("80x30", 80.0, 30.0), ("40x30", 40.0, 30.0), ("58x40", 58.0, 40.0) })
            {
                var template = LabelLayouts.Create(name, width, height);
                using (var preview = LabelRenderer.Preview(template, sample, 12, true))
                {
                    preview.Save(Path.Combine(folder, "sticker-" + name + ".png"));
                    // Only the 80x30 label also gets a PreviewOnPrinter image, written as
                    // sticker-80x30-90.png and disposed inside the preview's using block.
                    if (name == "80x30")
                    {
                        using (var rotated = LabelRenderer.PreviewOnPrinter(template, sample, 90))
                        {
                            rotated.Save(Path.Combine(folder, "sticker-80x30-90.png"));
                        }
                    }
                }
            }

            var sale = ReceiptPrinter.SampleSale();
            foreach (var (mode, fileName) in new[] { ("escpos", "fis-escpos.png"), ("windows", "fis-windows.png") })
            {
                // Each receipt mode works on its own object from Copy(), with only ReceiptMode set
                // before rendering.
                var settings = AppSettings.Current.Copy();
                settings.ReceiptMode = mode;
                using (var receipt = ReceiptPrinter.Render(sale, settings, false))
                {
                    receipt.Save(Path.Combine(folder, fileName));
                }
            }

            // Writes the full current settings as indented JSON next to the images.
            File.WriteAllText(Path.Combine(folder, "settings.json"), JsonConvert.SerializeObject(AppSettings.Current, Formatting.Indented));
            // A using block accepts null, so a shop without a logo writes "logo yok" instead of a
            // size.
            using (var logo = Shop.Logo())
            {
                File.WriteAllText(Path.Combine(folder, "logo.txt"), logo == null ? "logo yok" : $"{logo.Width}x{logo.Height}");
            }

            // The WhatsApp receipt combines escpos mode, the WhatsApp receipt code and the logo on
            // one settings copy.
            var whatsapp = AppSettings.Current.Copy();
            whatsapp.ReceiptMode = "escpos";
            whatsapp.ReceiptCode = ReceiptCodes.WhatsApp;
            whatsapp.ReceiptShowLogo = true;
            using (var receipt = ReceiptPrinter.Render(sale, whatsapp, false))
            {
                receipt.Save(Path.Combine(folder, "fis-whatsapp.png"));
            }
        }
    }
}
