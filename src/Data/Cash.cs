namespace Talrivo.Desktop.Data;

// Kasa hareketlerinin türleri.
public static class CashKinds {
    public const string Open = "open";         // Açılış
    public const string In = "in";             // Para girişi
    public const string Out = "out";           // Para çıkışı
    /// <summary>
    /// Unlike a credit sale, the collected money does count as cash in the drawer.
    /// </summary>
    public const string Collect = "collect";   // Veresiye tahsilatı — kasaya girer
    public const string Count = "count";       // Gün sonu sayımı

    public static string Label(string kind) => kind switch {
        Open => "Açılış",
        In => "Para girişi",
        Out => "Para çıkışı",
        Collect => "Veresiye tahsilatı",
        Count => "Gün sonu sayımı",
        _ => kind,
    };
}

public sealed class CashMove {
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public long AmountKurus { get; set; }
    public string Note { get; set; } = "";
    public long CreatedAt { get; set; }
}

// Günün hâli — beklenenin bileşenleri ayrı ayrı gösterilsin diye
// açılış/girer/çıkar/tahsilat/nakit satış ayrı ayrı.
public sealed class CashDrawer {
    public long OpenKurus { get; set; }
    public long InKurus { get; set; }
    public long OutKurus { get; set; }
    public long CollectKurus { get; set; }
    public long CashSalesKurus { get; set; }

    // Beklenen = Açılış + Nakit satış + Girer + Tahsilat − Çıkar.
    // Kart satışı burada YOK; paralar ayrı tutulur.
    public long ExpectedKurus => OpenKurus + InKurus + CollectKurus - OutKurus + CashSalesKurus;
}

public sealed class TopItem {
    public string Name { get; set; } = "";
    /// <summary>
    /// Fractional because weighed lines are measured in kg.
    /// </summary>
    public double Quantity { get; set; }
    public long TotalKurus { get; set; }
}
