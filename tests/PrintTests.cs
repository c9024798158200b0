using System.Text.Json.Nodes;
using Valdevel.Print;
using Xunit;

namespace Valdevel.Tests;

public class PrintJobs
{
    [Fact]
    public void VerifyTemplatesSelfCheckPassesAndWritesPictures()
    {
        var dir = Repo.Temp();
        Assert.Equal(0, Repo.Run("VALDEVEL.Print.exe", "--verify-templates", dir));
        foreach (var name in new[] { "LABEL.png", "PRICE_TAG.png", "PROMO_TAG.png", "LABEL-editor.png", "receipts/verified.txt", "editor-layout/result.txt" })
            Assert.True(File.Exists(Path.Combine(dir, name)), name);
        // Drawn in the wrong unit, the branded receipt lands past its picture and leaves it blank.
        using var receipt = new Bitmap(Path.Combine(dir, "branding", "branded-receipt.png"));
        Assert.Contains(Enumerable.Range(0, receipt.Width * receipt.Height), i => receipt.GetPixel(i % receipt.Width, i / receipt.Width).R < 128);
    }

    [Fact]
    public async Task SignInRefusesAWrongSecretAndGivesATokenForTheRightOne()
    {
        using var server = new StubServer();
        using var api = new Api();
        var refused = await Assert.ThrowsAsync<ApiFailure>(() => api.Call("print/login", new { name = "Тест" }, "POST", "demo", "wrong"));
        Assert.Equal(401, refused.Status);
        Assert.Equal("Проверьте логин и пароль клиента", refused.Message);
        using var signed = await server.SignIn();
        Assert.NotEmpty(signed.Token);
        Assert.True((await signed.Call("print/settings"))["devices"]![0]!["selected"]!.GetValue<bool>());
    }

    [Fact]
    public void PollingLoopClaimsALabelPrintsItAndUploadsTheResult() => Repo.OnUiThread(async () =>
    {
        using var server = new StubServer();
        using var api = await server.SignIn();
        await server.Add("print-jobs", new { kind = "LABEL", deviceId = 1, payload = new { name = "Кофе", price = "2490", barcode = "4601234567893" } });
        var before = Repo.Pdfs();
        using var form = new MainForm(false, true);
        for (var i = 0; i < 3; i++) await Repo.Step(form, "Poll");
        var job = (await api.Call("print/jobs"))["items"]![0]!;
        Assert.Equal("SPOOLED", job["status"]!.ToString());
        Assert.True(Repo.PdfArrives(before));
        var statistics = await api.Call("print/statistics?days=1");
        Assert.Equal(1, statistics["counts"]!["LABEL"]!.GetValue<int>());
    });

    [Fact]
    public void AFailedPrintIsReportedUncertainAndCanBeRetried() => Repo.OnUiThread(async () =>
    {
        using var server = new StubServer();
        using var api = await server.SignIn("No such printer");
        await server.Add("print-jobs", new { kind = "PRICE_TAG", deviceId = 1, payload = new { name = "Чай", price = "990" } });
        using var form = new MainForm(false, true);
        for (var i = 0; i < 3; i++) await Repo.Step(form, "Poll");
        Assert.Equal("UNCERTAIN", (await api.Call("print/jobs"))["items"]![0]!["status"]!.ToString());
        await api.Call("print/jobs/1/retry", new { }, "POST");
        Assert.Equal("QUEUED", (await api.Call("print/jobs"))["items"]![0]!["status"]!.ToString());
    });

    [Fact]
    public void AnInterruptedPrintBecomesUncertainOnTheNextStart() => Repo.OnUiThread(async () =>
    {
        using var server = new StubServer();
        Store.Save("pending-results.json", new List<LocalResult> { new(7, "SUBMITTING", "") });
        using (new MainForm(false, true)) { }
        Assert.Equal("UNCERTAIN", Store.Load("pending-results.json", new List<LocalResult>())[0].Status);
    });

    [Fact]
    public void ReceiptIsFiscalisedPrintedAndTheShiftClosesWithAMatchingZReport() => Repo.OnUiThread(async () =>
    {
        using var server = new StubServer();
        using var api = await server.SignIn();
        await api.Call("print/webkassa/bind", new { cashboxId = 1 }, "POST");
        var payload = JsonNode.Parse("{\"Positions\":[{\"PositionName\":\"Кофе\",\"Count\":2,\"Price\":2490}],\"Payments\":[{\"PaymentType\":0,\"Sum\":4980}]}");
        var id = (await server.Add("receipts", new { kind = "WEBKASSA", cashboxId = 1, payload }))["id"]!.ToString();
        var before = Repo.Pdfs();
        using var form = new MainForm(false, true);
        await Repo.Step(form, "Poll");
        using var kkm = (Kkm)typeof(MainForm).GetField("kkm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;
        var folder = Path.Combine(Store.Folder, "kkm", "1001");
        var file = Path.Combine(folder, Guid.Parse(id) + ".json");
        for (var i = 0; i < 20 && Store.Load(file, new FiscalReceipt()).State != "PRINTED"; i++) { await Repo.Step(kkm, "Poll"); await Task.Delay(300); }
        var receipt = Store.Load(file, new FiscalReceipt());
        Assert.Equal("PRINTED", receipt.State);
        Assert.True(receipt.ServerSaved);
        Assert.True(Repo.PdfArrives(before));

        for (var i = 0; i < 20 && !kkm.CanCloseShift; i++) await Task.Delay(300);
        await kkm.CloseShiftManually();
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "z-reports", "1-1.json")))!;
        Assert.Equal("PRINTED", report["State"]!.ToString());
        Assert.Equal(1, report["Data"]!["Sell"]!["Count"]!.GetValue<int>());
        Assert.Equal(4980, report["Data"]!["Sell"]!["Taken"]!.GetValue<int>());
        Assert.Equal(4980, report["Data"]!["SumInCashbox"]!.GetValue<int>());
        Assert.True(Repo.PdfArrives(before + 1));
    });

    [Fact]
    public void KkmOwnRecoveryAndShiftChecksPass() => Repo.OnUiThread(async () =>
    {
        Store.Folder = Repo.Temp();
        await Kkm.VerifyRecovery();
        await Kkm.VerifyManualClose();
        ZReportVerification.Run(Repo.Temp());
    });
}

public class PrintRules
{
    [Fact]
    public void PricesAreWholeUnitsGroupedByThousands()
    {
        Assert.Equal("12 500", Printer.FormatPrice("12 500.99"));
        Assert.Equal("2 490", Printer.FormatPrice("2490,50"));
        Assert.Equal("0", Printer.FormatPrice("0.00"));
        Assert.Equal("1 000 000", Printer.FormatPrice("1000000"));
    }

    [Fact]
    public void ElementTextFollowsItsField()
    {
        var template = new Config().Templates["PROMO_TAG"];
        var values = new Dictionary<string, string> { ["price"] = "2490", ["oldPrice"] = "2990", ["barcode"] = "4601234567893", ["name"] = "Кофе", ["currency"] = "₸" };
        var price = template.Elements.First(e => e.Field == "price");
        price.PriceCurrency = true;
        Assert.Equal("2 490\u00A0₸", Printer.Text(template, price, values));
        price.PriceCurrency = false;
        Assert.Equal("2 490", Printer.Text(template, price, values));
        Assert.Equal("Кофе", Printer.Text(template, new Element { Field = "name" }, values));
        Assert.Equal("4601234567893", Printer.Text(template, new Element { Field = "barcodeText" }, values));
    }

    [Fact]
    public void OnlyAGreaterVersionCountsAsNewer()
    {
        Assert.True(MainForm.IsNewer("1.8.0", "1.7.4"));
        Assert.False(MainForm.IsNewer("1.7.4.9", "1.7.4"));
        Assert.False(MainForm.IsNewer("", "1.7.4"));
        Assert.False(MainForm.IsNewer("1.7.3", "1.7.4"));
    }

    [Fact]
    public async Task ApiErrorsCarryTheServersDetailOrATransportStatus()
    {
        using (var server = new StubServer())
        {
            using var api = new Api { Token = "stale" };
            var expired = await Assert.ThrowsAsync<ApiFailure>(() => api.Call("print/jobs"));
            Assert.Equal(401, expired.Status);
            using var signed = await server.SignIn();
            var conflict = await Assert.ThrowsAsync<ApiFailure>(() => signed.Call("print/jobs/99/result", new { status = "SPOOLED" }, "POST"));
            Assert.Equal(404, conflict.Status);
            Assert.Equal("Задание не найдено", conflict.Message);
        }
        using var offline = new Api();
        Assert.Equal(503, (await Assert.ThrowsAsync<ApiFailure>(() => offline.Call("print/jobs"))).Status);
    }

    [Fact]
    public void AReloadWhileTheFormIsDisabledKeepsTheTickedAvailableDevices() => Repo.OnUiThread(() =>
    {
        using var form = new Form();
        var picker = new DevicePicker();
        form.Controls.Add(picker);
        picker.SetDevices([new DeviceChoice(1, "One", true), new DeviceChoice(2, "Two", false), new DeviceChoice(3, "Busy", true, false, "Other")]);
        form.Enabled = false;
        picker.SetDevices([new DeviceChoice(1, "One", false), new DeviceChoice(2, "Two", false), new DeviceChoice(3, "Busy", true, false, "Other")], true);
        Assert.Equal([1], picker.SelectedIds);
        return Task.CompletedTask;
    });

    [Fact]
    public void LogoIsStoredAsABlackAndWhitePngAndOtherFilesAreRefused()
    {
        var dir = Repo.Temp();
        var png = Path.Combine(dir, "logo.png");
        using (var colour = new Bitmap(4, 2))
        {
            colour.SetPixel(0, 0, Color.FromArgb(200, 30, 30));
            colour.SetPixel(1, 0, Color.FromArgb(250, 250, 200));
            colour.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        using (var stored = new Bitmap(new MemoryStream(Convert.FromBase64String(PrintLogo.Load(png)))))
            for (var x = 0; x < stored.Width; x++)
                for (var y = 0; y < stored.Height; y++)
                    Assert.Contains(stored.GetPixel(x, y).ToArgb() & 0xFFFFFF, new[] { 0, 0xFFFFFF });
        var text = Path.Combine(dir, "logo.txt");
        File.WriteAllText(text, "not a picture");
        Assert.ThrowsAny<Exception>(() => PrintLogo.Load(text));
    }
}
