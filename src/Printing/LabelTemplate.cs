/*
 * Describes label templates as a size plus a list of positioned fields, stores them as JSON rows
 * in the label_templates table, and offers helpers that export a print document to PDF or a bitmap
 * to an image file. FieldKinds supplies the kind strings held in LabelField.Kind, together with
 * their display titles. LabelTemplateRepository.All is the entry point for reads: it seeds three
 * built-in templates into an empty table, rewrites stored layouts once while the settings revision
 * is below 7, then reads every row. Id and IsDefault live in their own columns rather than in the
 * JSON, so every read and clone sets them separately. LabelItem carries the per-product values
 * that a label is printed from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrivo.Desktop.Data;
using Newtonsoft.Json;

namespace Talrivo.Desktop.Printing
{
    /// <summary>Etiketteki bir parçanın kimliği.</summary>
    public static class FieldKinds
    {
        public const string Name = "name";
        public const string Price = "price";
        public const string OldPrice = "oldPrice";
        public const string Barcode = "barcode";
        public const string BarcodeText = "barcodeText";
        public const string Date = "date";
        public const string Market = "market";
        public const string Logo = "logo";
        public const string Custom = "custom";
        public const string Note = "note";
        public const string Domestic = "domestic";

        /// <summary>
        /// Pairs each kind with its Turkish title; Title searches this array, so a kind missing
        /// from it is shown as its raw string.
        /// </summary>
        public static readonly (string Kind, string Title)[] All =
        {
            (Name, "Ürün adı"),
            (Price, "Fiyat"),
            (OldPrice, "Eski fiyat"),
            (Barcode, "Barkod"),
            (BarcodeText, "Barkod numarası"),
            (Date, "Tarih"),
            (Market, "Market adı"),
            (Logo, "Logo"),
            (Note, "Fiyat etiketi yazısı"),
            (Domestic, "Yerli üretim logosu"),
            (Custom, "Serbest yazı"),
        };

        /// <summary>
        /// When no entry matches, FirstOrDefault yields the default tuple, whose Title is null, so
        /// ?? returns the kind itself; Title("xyz") gives "xyz".
        /// </summary>
        public static string Title(string kind) => All.FirstOrDefault(k => k.Kind == kind).Title ?? kind;
    }

    public sealed class LabelField
    {
        public string Kind { get; set; } = FieldKinds.Name;
        /// <summary>Serbest yazı alanı için.</summary>
        public string Text { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; } = 20;
        public double H { get; set; } = 6;
        public double FontSize { get; set; } = 9;
        public bool Bold { get; set; }
        public bool Invert { get; set; }
        public string Align { get; set; } = "left";

        /// <summary>
        /// Every property is a value type or a string, so the shallow MemberwiseClone copy can be
        /// edited without affecting the source field.
        /// </summary>
        public LabelField Clone() => (LabelField)MemberwiseClone();
    }

    public sealed class LabelTemplate
    {
        /// <summary>
        /// Id and IsDefault are kept out of the JSON body; the repository fills them from the id
        /// and isDefault columns.
        /// </summary>
        [JsonIgnore]
        public long Id { get; set; }

        [JsonIgnore]
        public bool IsDefault { get; set; }

        public string Name { get; set; } = "Yeni şablon";
        public double WidthMm { get; set; } = 40;
        public double HeightMm { get; set; } = 30;
        public List<LabelField> Fields { get; set; } = new List<LabelField>();

        /// <summary>
        /// SizeText and Display are derived on each read and ignored by JSON, so stored rows hold
        /// only Name, the size and Fields.
        /// </summary>
        [JsonIgnore]
        public string SizeText => LabelSizes.SizeText(WidthMm, HeightMm);

        [JsonIgnore]
        public string Display => Name + "  ·  " + SizeText;

        public LabelTemplate Clone()
        {
            // A JSON round trip makes a deep copy that includes new LabelField objects, but it
            // drops the ignored Id and IsDefault, which the next two lines restore.
            var copy = JsonConvert.DeserializeObject<LabelTemplate>(JsonConvert.SerializeObject(this));
            copy.Id = Id;
            copy.IsDefault = IsDefault;
            return copy;
        }

        /// <summary>
        /// The built-in templates differ only in name and size, and LabelLayouts.Create builds
        /// their fields; EnsureDefaults inserts all three, with Standard40x30 first and as the
        /// default.
        /// </summary>
        public static LabelTemplate Standard40x30() => LabelLayouts.Create("Standart 40×30", 40, 30);

        public static LabelTemplate Shelf58x40() => LabelLayouts.Create("Raf 58×40", 58, 40);

        public static LabelTemplate A4Cell() => LabelLayouts.Create("A4 hücre 63×34", 63.5, 33.9);
    }

    public static class PrintExport
    {
        /// <summary>
        /// Returns the first installed printer whose name contains "PDF" in any letter case, or
        /// null when none does.
        /// </summary>
        public static string PdfPrinter()
        {
            return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>()
                .FirstOrDefault(p => p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static string AskPath(string title, string fileName, bool preferPdf)
        {
            // PDF is offered first only when it is requested and a PDF printer exists; otherwise
            // PNG leads the filter and is the default extension.
            var pdf = preferPdf && PdfPrinter() != null;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                FileName = fileName,
                Filter = pdf ? "PDF (*.pdf)|*.pdf|PNG (*.png)|*.png" : "PNG (*.png)|*.png|PDF (*.pdf)|*.pdf",
                DefaultExt = pdf ? "pdf" : "png",
            };
            // ShowDialog returns bool?, so a cancelled or closed dialog yields null instead of a
            // path.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static void Document(System.Drawing.Printing.PrintDocument doc, string path)
        {
            // Only .pdf paths are handled here: the document goes to the PDF printer with
            // PrintToFile, so the driver writes the file to path. Any other extension reaches the
            // final throw, and the caller must save the PNG another way.
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var printer = PdfPrinter()
                    ?? throw new PrintFailure("PDF yazıcısı yok. Windows'a 'Microsoft Print to PDF' kurun veya PNG kaydedin.");
                doc.PrinterSettings.PrinterName = printer;
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = path;
                // IsValid is checked after the printer name is set, so a printer that is named but
                // unusable raises PrintFailure before Print is called.
                if (!doc.PrinterSettings.IsValid)
                {
                    throw new PrintFailure("PDF yazıcısı kullanılamıyor.");
                }
                doc.Print();
                return;
            }
            throw new PrintFailure("Bu belge için PNG kaydı ayrı bir yol kullanır.");
        }

        public static void BitmapToFile(System.Drawing.Bitmap bmp, string path)
        {
            // A .jpg or .jpeg suffix, in any letter case, selects JPEG; every other path is
            // written as PNG, whatever its extension.
            var format = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                    ? System.Drawing.Imaging.ImageFormat.Jpeg
                    : System.Drawing.Imaging.ImageFormat.Png;
            bmp.Save(path, format);
        }
    }

    public sealed class LabelItem
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public long PriceKurus { get; set; }
        /// <summary>
        /// Null when the product has no old price; From copies it straight from Product.
        /// </summary>
        public long? OldPriceKurus { get; set; }
        public string Unit { get; set; } = "adet";
        public int Copies { get; set; } = 1;

        /// <summary>Yerli üretim olarak işaretli mi — logo çıksın mı.</summary>
        public bool Domestic { get; set; }

        public static LabelItem From(Product p, int copies = 1)
        {
            return new LabelItem
            {
                Barcode = p.Barcode,
                Name = p.Name,
                PriceKurus = p.PriceKurus,
                OldPriceKurus = p.OldPriceKurus,
                Unit = p.Unit,
                Copies = copies,
                Domestic = p.IsDomestic,
            };
        }

        /// <summary>
        /// Fixed values for previews; PrintDump.Write renders all its sample labels from this item.
        /// </summary>
        public static LabelItem Sample()
        {
            return new LabelItem { Barcode = "8690000000017", Name = "Örnek Ürün 500 g",
                PriceKurus = 4750, OldPriceKurus = 5500, Domestic = true };
        }
    }

    /// <summary>Etiket şablonlarının kaydı.</summary>
    public static class LabelTemplateRepository
    {
        /// <summary>
        /// Seeding and the one-time layout rewrite run before every read, so callers see at least
        /// the built-in rows when the table started empty, with fields in the current layout.
        /// </summary>
        public static List<LabelTemplate> All()
        {
            EnsureDefaults();
            ApplyProductionLayouts();
            return ReadAll();
        }

        private static List<LabelTemplate> ReadAll()
        {
            using var connection = Db.Open();
            using var command = Db.Command(connection, "SELECT id, json, isDefault FROM label_templates ORDER BY id");
            using var reader = command.ExecuteReader();
            var result = new List<LabelTemplate>();
            while (reader.Read())
            {
                // A row whose JSON deserializes to null falls back to a fresh 40×30 template,
                // which still receives that row's id and default flag.
                var template = JsonConvert.DeserializeObject<LabelTemplate>(reader.GetString(1)) ?? LabelTemplate.Standard40x30();
                template.Id = reader.GetInt64(0);
                template.IsDefault = reader.GetInt32(2) != 0;
                result.Add(template);
            }
            return result;
        }

        /// <summary>Kayıtlı şablonların alanlarını bir kez üretim yerleşimine çevirir.</summary>
        private static void ApplyProductionLayouts()
        {
            var settings = AppSettings.Current;
            // Revision 7 marks that the stored fields were regenerated; the rewrite replaces each
            // template's Fields from its size and discards hand-placed fields. The revision is
            // saved only after every template is written, so a failure part-way leaves it below 7
            // and the next All call rewrites them all again.
            if (settings.LabelLayoutRevision >= 7)
            {
                return;
            }
            foreach (var template in ReadAll())
            {
                template.Fields = LabelLayouts.Fields(template.WidthMm, template.HeightMm);
                // Templates from ReadAll carry their row id, so Save takes the UPDATE branch.
                Save(template);
            }
            settings.LabelLayoutRevision = 7;
            settings.Save();
        }

        public static LabelTemplate Default()
        {
            var templates = All();
            // Prefers the flagged template, else the one with the lowest id; All has just seeded
            // an empty table, so First has a row to return.
            return templates.FirstOrDefault(t => t.IsDefault) ?? templates.First();
        }

        /// <summary>
        /// Bu ebatta şablon var mı — ada bakmadan ölçüye. Önce varsayılana bakar; yoksa yenisini oluşturur.
        /// </summary>
        public static LabelTemplate FindOrCreate(string name, double widthMm, double heightMm)
        {
            // OrderByDescending puts true before false and otherwise keeps id order, so among
            // same-size templates the default wins, then the oldest. The name argument is used
            // only when a new template is created.
            var match = All().OrderByDescending(t => t.IsDefault)
                .FirstOrDefault(t => LabelSizes.SameSize(t.WidthMm, t.HeightMm, widthMm, heightMm));
            if (match != null)
            {
                return match;
            }
            var template = LabelLayouts.Create(UniqueName(name), widthMm, heightMm);
            Save(template);
            return template;
        }

        /// <summary>Ad alınmışsa sonuna numara ekler.</summary>
        public static string UniqueName(string name)
        {
            // Names are compared ignoring case under the current culture. Example: if "Raf 58×40"
            // and "Raf 58×40 (2)" both exist, the result is "Raf 58×40 (3)"; the loop ends because
            // the set is finite.
            var taken = new HashSet<string>(All().Select(t => t.Name), StringComparer.CurrentCultureIgnoreCase);
            if (!taken.Contains(name))
            {
                return name;
            }
            for (var i = 2; ; i++)
            {
                var candidate = $"{name} ({i})";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        public static void Save(LabelTemplate template)
        {
            using var connection = Db.Open();
            var json = JsonConvert.SerializeObject(template);
            // Id 0 marks an unsaved template. New rows always start with isDefault 0, and neither
            // branch writes IsDefault, which only SetDefault changes.
            if (template.Id == 0)
            {
                Db.Exec(connection, "INSERT INTO label_templates (name, json, isDefault) VALUES ($n, $j, 0)",
                    ("$n", template.Name), ("$j", json));
                // last_insert_rowid is tracked per connection in SQLite, so it must run on the
                // same connection as the INSERT.
                using var last = Db.Command(connection, "SELECT last_insert_rowid()");
                template.Id = Convert.ToInt64(last.ExecuteScalar());
            }
            else
            {
                Db.Exec(connection, "UPDATE label_templates SET name = $n, json = $j WHERE id = $id",
                    ("$n", template.Name), ("$j", json), ("$id", template.Id));
            }
        }

        public static void SetDefault(long id)
        {
            using var connection = Db.Open();
            // One statement sets the given row to 1 and every other row to 0; an unknown id clears
            // all the flags, and Default then falls back to the first template.
            Db.Exec(connection, "UPDATE label_templates SET isDefault = CASE WHEN id = $id THEN 1 ELSE 0 END", ("$id", id));
        }

        public static void Delete(long id)
        {
            using var connection = Db.Open();
            Db.Exec(connection, "DELETE FROM label_templates WHERE id = $id", ("$id", id));
        }

        private static void EnsureDefaults()
        {
            using var connection = Db.Open();
            using var count = Db.Command(connection, "SELECT COUNT(*) FROM label_templates");
            // Seeds only an empty table, so deleted built-ins are not recreated while any row
            // remains.
            if (Convert.ToInt32(count.ExecuteScalar()) > 0)
            {
                return;
            }
            // The first template inserted, Standard40x30, becomes the default.
            var isFirst = true;
            foreach (var template in new[] { LabelTemplate.Standard40x30(), LabelTemplate.Shelf58x40(), LabelTemplate.A4Cell() })
            {
                Db.Exec(connection, "INSERT INTO label_templates (name, json, isDefault) VALUES ($n, $j, $d)",
                    ("$n", template.Name), ("$j", JsonConvert.SerializeObject(template)), ("$d", isFirst ? 1 : 0));
                isFirst = false;
            }
        }
    }
}
