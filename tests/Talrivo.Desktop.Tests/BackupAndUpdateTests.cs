/*
 * Tests a backup round trip through staging and applying the restore, refusal of a wrong password
 * or a file that is not a backup, and an update check that gets no answer from the server.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Services;
using Xunit;

namespace Talrivo.Desktop.Tests;

public class BackupAndUpdateTests
{
    [Fact]
    public void Backup_SavedToFileAndRestored_GivesBackTheSavedData()
    {
        TestData.FreshDb();
        ProductRepository.Save(new Product { Barcode = "K00001", Name = "Yedekteki ürün", PriceKurus = 1000 });
        var file = Path.Combine(TestData.Root, Guid.NewGuid().ToString("N") + ".kbak");
        // The backup holds the first product state; the edits after it must be undone by the
        // restore.
        BackupService.SaveToFile(file, "gizli-şifre");

        ProductRepository.Save(new Product { Barcode = "K00001", Name = "Değişen ürün", PriceKurus = 2000 });
        ProductRepository.Save(new Product { Barcode = "K00002", Name = "Sonradan eklenen", PriceKurus = 500 });
        BackupService.StageRestore(File.ReadAllBytes(file), "gizli-şifre");
        // Drops pooled SQLite connections so that none still holds the database file when it is
        // replaced.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // As the next start runs it: the staged file is swapped in before the database is opened.
        BackupService.ApplyPendingRestore();
        Db.Initialize();

        Assert.Equal("Yedekteki ürün", ProductRepository.Find("K00001")!.Name);
        Assert.Null(ProductRepository.Find("K00002"));
        // The replaced database remains beside the new one under the .before-restore suffix.
        Assert.True(File.Exists(Db.FilePath + ".before-restore"));
    }

    [Fact]
    public void Backup_WrongPasswordOrForeignFile_IsRefusedWithItsMessage()
    {
        TestData.FreshDb();
        byte[] backup = BackupService.CreateEncrypted("doğru-şifre");

        var wrong = Assert.Throws<CryptographicException>(() => BackupService.StageRestore(backup, "yanlış-şifre"));
        Assert.Equal("Yedek şifresi yanlış veya dosya bozuk.", wrong.Message);
        // Data that is not a backup gets InvalidDataException, a different type from the
        // CryptographicException of a wrong password.
        var foreign = Assert.Throws<InvalidDataException>(() => BackupService.StageRestore(new byte[100], "doğru-şifre"));
        Assert.Equal("Bu bir Talrivo yedeği değil.", foreign.Message);
        // Neither refused attempt leaves a staged .restore file behind.
        Assert.False(File.Exists(Db.FilePath + ".restore"));
    }

    [Fact]
    public void Update_WithServerUnreachable_GivesNullAndRaisesNothing()
    {
        UpdateInfo? found = null;
        Action<UpdateInfo> handler = info => found = info;
        UpdateService.Found += handler;

        // With no server reached, CheckAsync returns null. Pending stays null because it is only
        // set once a newer version has been found.
        var result = UpdateService.CheckAsync().Result;

        UpdateService.Found -= handler;
        Assert.Null(result);
        Assert.Null(found);
        Assert.Null(UpdateService.Pending);
    }
}
