/*
 * Holds the label queue and a short print history as static observable collections, so every view
 * that binds them shows the same rows. Scans merge into existing rows by barcode, and history
 * keeps only the newest lines.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Talrivo.Desktop.Printing;

namespace Talrivo.Desktop.Views
{
    public static class LabelQueue
    {
        public static ObservableCollection<QueueRow> Items { get; } = new ObservableCollection<QueueRow>();
        public static ObservableCollection<string> History { get; } = new ObservableCollection<string>();

        public static void Add(LabelItem item)
        {
            // Rows merge only on a non-empty, equal barcode; items without a barcode always get
            // their own row.
            var existing = Items.FirstOrDefault(r => r.Barcode.Length > 0 && r.Barcode == item.Barcode);
            if (existing != null) existing.Copies += item.Copies;
            else Items.Add(new QueueRow(item));
        }

        public static void Log(string line)
        {
            // The newest line goes on top, and the oldest is dropped past twelve entries.
            History.Insert(0, DateTime.Now.ToString("HH:mm") + "  " + line);
            while (History.Count > 12) History.RemoveAt(History.Count - 1);
        }
    }
}
