/*
 * Drives the protocol dispatcher with raw request strings and a request path, checking the JSON
 * error answers for bad input, the refused preview services, the StartApp service and the invoice
 * route. Answers are parsed from the returned string. A null return means no reply at all, which
 * the StartApp and invoice success cases expect. The invoice cases swap in a recording handler to
 * see what the dispatcher passes on.
 */
using EvvoFen.Protocol;
using Xunit;

namespace EvvoFen.Tests;

public class DispatcherTests
{
    [Theory]
    [InlineData("", "Dữ liệu đầu vào chưa có!")]
    [InlineData("null", "Dữ liệu đầu vào không hợp lệ!")]
    [InlineData("{\"SvcName\":\"Sign\"}", "Mã ứng dụng chưa có!")]
    [InlineData("{\"AppCode\":\"IHD\",\"SvcName\":\"Unknown\"}", "Dữ liệu đầu vào không hợp lệ!")]
    [InlineData("{not json", "Dữ liệu đầu vào không hợp lệ!")]
    public void RootErrors(string request, string description)
    {
        // An empty body, JSON null, a missing AppCode, an unknown SvcName and broken JSON each
        // give a non-null error answer with its own description.
        var answer = Newtonsoft.Json.Linq.JObject.Parse(TestSupport.Dispatcher().Dispatch(request, "/")!);
        Assert.Equal("error", (string?)answer["status"]);
        Assert.Equal(description, (string?)answer["description"]);
    }

    [Theory]
    [InlineData("viewInvoice", "Chức năng xem trước hoá đơn không còn hỗ trợ trên EvvoFen.")]
    [InlineData("printFileHtml", "Chức năng in file html chưa được hỗ trợ.")]
    public void UnsupportedPreviewServices(string svcName, string description)
    {
        var answer = TestSupport.Send(TestSupport.Dispatcher(), new { AppCode = "IHD", SvcName = svcName, Data = new { } });
        Assert.Equal(svcName, (string?)answer["svcName"]);
        Assert.Equal("error", (string?)answer["status"]);
        Assert.Equal(description, (string?)answer["description"]);
    }

    [Fact]
    public void StartApp_StartsAnExistingProgram_AndReportsAMissingOne()
    {
        // A fresh temp folder holds a shell script that creates a marker file, so the test can see
        // that the program really ran. The test relies on sh and chmod being present.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var script = Path.Combine(dir, "app.sh");
        var marker = Path.Combine(dir, "started");
        File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + script)!.WaitForExit();
        var dispatcher = TestSupport.Dispatcher();

        var started = dispatcher.Dispatch(Json(script), "/");
        var missing = Newtonsoft.Json.Linq.JObject.Parse(dispatcher.Dispatch(Json(Path.Combine(dir, "missing")), "/")!);

        // Starting a program that exists gives no answer at all, while a missing path gives an
        // error.
        Assert.Null(started);
        // The program runs on its own, so the test waits for the marker for up to 50 tries of 100
        // ms, about five seconds.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
        Assert.Equal("Ứng dụng không tồn tại", (string?)missing["description"]);

        // StartApp reads the program path from PathStartApp as base64 of its ASCII bytes.
        static string Json(string path) => Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            AppCode = "IHD",
            SvcName = "StartApp",
            PathStartApp = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(path)),
        });
    }

    /// <summary>
    /// Stands in for the invoice integration. It records each call's raw JSON, user name, password
    /// and action, then throws Fail when one is set.
    /// </summary>
    private sealed class RecordingInvoiceHandler : IInvoiceIntegrationHandler
    {
        public readonly List<string[]> Calls = new();
        public Exception? Fail;

        public void SendInvoice(string rawJson, string username, string password, string action)
        {
            Calls.Add(new[] { rawJson, username, password, action });
            if (Fail != null) throw Fail;
        }
    }

    /// <summary>
    /// Encodes a value as base64 of its ASCII bytes, the form the authorization field carries.
    /// </summary>
    private static string Auth(string value) => Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(value));

    [Fact]
    public void InvoiceRoute_HandsTheRequestToTheIntegrationHandler()
    {
        var handler = new RecordingInvoiceHandler();
        var request = "{\"authorization\":\"" + Auth("user:pass") + "\",\"invoice\":1}";

        // A path whose action ends in cancelInvoice, followed by a query string, reaches the
        // handler once. The handler gets the raw request, the split user and password, and an
        // action ending in cancelInvoice. A successful hand-off gives no answer.
        var answer = TestSupport.Dispatcher(invoice: handler).Dispatch(request, "/BelsaVex_cancelInvoice?x=1");

        Assert.Null(answer);
        var call = Assert.Single(handler.Calls);
        Assert.Equal(request, call[0]);
        Assert.Equal("user", call[1]);
        Assert.Equal("pass", call[2]);
        Assert.EndsWith("cancelInvoice", call[3]);

        // A failing handler is reported as a failure, not as wrong credentials.
        var failing = new RecordingInvoiceHandler { Fail = new InvalidOperationException("gửi hoá đơn lỗi") };
        // When the handler throws, the call still happened once, and the answer is the
        // invalid-input error rather than the login error.
        var failed = Newtonsoft.Json.Linq.JObject.Parse(TestSupport.Dispatcher(invoice: failing).Dispatch(request, "/BelsaVex_exportInvoice")!);
        Assert.Single(failing.Calls);
        Assert.Equal("Dữ liệu đầu vào không hợp lệ!", (string?)failed["description"]);
    }

    [Theory]
    [InlineData("/BelsaVex_exportInvoice", "{}", "Thông tin đăng nhập không chính xác")]
    [InlineData("/BelsaVex_exportInvoice", "{\"authorization\":\"dXNlcnBhc3M=\"}", "Thông tin đăng nhập không chính xác")] // "userpass"
    [InlineData("/BelsaVex_exportInvoice", "{\"authorization\":\"%%%\"}", "Thông tin đăng nhập không chính xác")]
    [InlineData("/unknown", "{\"authorization\":\"dXNlcjpwYXNz\"}", "Link ws không tồn tại")] // "user:pass"
    public void InvoiceRoute_Errors(string path, string request, string description)
    {
        var handler = new RecordingInvoiceHandler();
        // Each case gives an answer under svcName ESIGN and never calls the handler. The cases
        // are: no authorization, one without a colon, text that is not base64, and an unknown
        // route with good credentials.
        var answer = Newtonsoft.Json.Linq.JObject.Parse(TestSupport.Dispatcher(invoice: handler).Dispatch(request, path)!);

        Assert.Equal("ESIGN", (string?)answer["svcName"]);
        Assert.Equal("error", (string?)answer["status"]);
        Assert.Equal(description, (string?)answer["description"]);
        Assert.Empty(handler.Calls);
    }
}
