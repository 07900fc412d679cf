/*
 * Routes a JSON request by its URL path and always answers with a JSON string or null. The root
 * path "/" is deserialized into objInput and switched on its SvcName to the signing, certificate,
 * preview or app-start handler. Any other path must carry a Base64 "user:password" authorization
 * field and reaches the invoice handler only for two fixed paths. Results are shaped by
 * BuildSuccess, BuildGetCertificate or BuildError, while a successful app start or invoice send
 * returns null. Exceptions escaping routing are logged and reduced to a short message by
 * MapExceptionMessage.
 */
using System.Text;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvoFen.Contracts;

namespace EvvoFen.Protocol;

/// <summary>
/// Immutable result handed back by every handler; the dispatcher copies its four values into the
/// JSON response.
/// </summary>
public sealed class HandlerResult
{
    public string Status { get; }
    public string Description { get; }
    public objOuput? Data { get; }
    public objChungThu? Cert { get; }

    public HandlerResult(string status, string description, objOuput? data = null, objChungThu? cert = null)
    {
        Status = status;
        Description = description;
        Data = data;
        Cert = cert;
    }
}

public sealed class ProtocolDispatcher
{
    private readonly ISigningHandler _signingHandler;
    private readonly ICertificateHandler _certificateHandler;
    private readonly IPreviewHandler _previewHandler;
    private readonly IStartAppRunner _startAppRunner;
    private readonly IInvoiceIntegrationHandler _invoiceIntegrationHandler;
    private readonly ILogger _logger;

    public ProtocolDispatcher(
        ISigningHandler signingHandler,
        ICertificateHandler certificateHandler,
        IPreviewHandler previewHandler,
        IStartAppRunner startAppRunner,
        IInvoiceIntegrationHandler invoiceIntegrationHandler,
        ILogger<ProtocolDispatcher>? logger = null)
    {
        _signingHandler = signingHandler;
        _certificateHandler = certificateHandler;
        _previewHandler = previewHandler;
        _startAppRunner = startAppRunner;
        _invoiceIntegrationHandler = invoiceIntegrationHandler;
        // Falls back to a no-op logger so the logging calls below never need a null check.
        _logger = logger ?? NullLogger<ProtocolDispatcher>.Instance;
    }

    public string? Dispatch(string requestJson, string path)
    {
        // Drops any query string, e.g. "/BelsaVex_exportInvoice?x=1" becomes
        // "/BelsaVex_exportInvoice"; a null path becomes "" and therefore goes to DispatchAuth.
        var currentPath = (path ?? string.Empty).Split('?')[0];
        var svcName = "";

        try
        {
            // Because this check comes before routing, an empty body gets the root error shape
            // only when the path is exactly "/".
            if (string.IsNullOrEmpty(requestJson))
                return BuildError(currentPath, StatusApi.Error, ErrorMessages.InputDataMissing, svcName);

            // svcName is passed by ref so a name set after parsing is still in scope for the catch
            // below and appears in its error JSON.
            if (currentPath == "/")
                return DispatchRoot(requestJson, currentPath, ref svcName);

            return DispatchAuth(requestJson, currentPath, svcName);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, new EventId(0, SignLogReasons.DispatchError), ex,
                "[{Svc}][{ReasonCode}] dispatch lỗi", svcName, SignLogReasons.DispatchError);
            return BuildError(currentPath, StatusApi.Error, MapExceptionMessage(ex), svcName);
        }
    }

    private string? DispatchRoot(string requestJson, string currentPath, ref string svcName)
    {
        // Malformed JSON throws here and is handled by Dispatch's catch; the literal "null" yields
        // null and the InputDataInvalid error instead.
        var input = JsonConvert.DeserializeObject<objInput>(requestJson);
        if (input == null)
            return BuildError(currentPath, StatusApi.Error, ErrorMessages.InputDataInvalid, svcName);
        if (string.IsNullOrWhiteSpace(input.AppCode))
            return BuildError(currentPath, StatusApi.Error, ErrorMessages.AppCodeMissing, svcName);

        svcName = input.SvcName ?? "";

        // Lambdas cannot capture a ref parameter, so the preview cases capture this local copy.
        var svc = svcName;
        switch (svcName)
        {
            case SvcNames.Sign:
                // The signing result is serialized whatever its status, and Data is passed on
                // without a null check.
                return BuildSuccess(svcName, _signingHandler.Sign(input.Data!, input.AppCode!, svcName));
            case SvcNames.GetCertificate:
                // A failed certificate lookup is reshaped into the error form instead of the
                // success form.
                return BuildGetCertificate(currentPath, svcName, _certificateHandler.GetCertificate(svcName));
            case SvcNames.ViewInvoice:
                return LogPreviewErrorIfAny(currentPath, svc, () => _previewHandler.ViewInvoice(input.Data!, input.AppCode!, svc));
            case SvcNames.PrintFileHtml:
                return LogPreviewErrorIfAny(currentPath, svc, () => _previewHandler.PrintFileHtml(svc, input.Data!));
            case SvcNames.ConvertToPdf:
                return LogPreviewErrorIfAny(currentPath, svc, () => _previewHandler.ConvertToPdf(input.Data!, input.AppCode!, svc));
            case SvcNames.StartApp:
            {
                try
                {
                    // An invalid Base64 value and any exception from the runner both land in the
                    // catch below.
                    var decodedPath = DecodeBase64Ascii(input.PathStartApp ?? "");
                    _startAppRunner.Start(decodedPath);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.StartAppFailed), ex,
                        "[StartApp][{ReasonCode}] không mở được ứng dụng", SignLogReasons.StartAppFailed);
                    // A launch failure is reported with status Success and the AppNotFound
                    // message.
                    return BuildError(currentPath, StatusApi.Success, ErrorMessages.AppNotFound, svcName);
                }
                return null;
            }
            default:
                // Any unrecognised or missing SvcName, including "", ends here.
                return BuildError(currentPath, StatusApi.Error, ErrorMessages.InputDataInvalid, svcName);
        }
    }

    private string? DispatchAuth(string requestJson, string currentPath, string svcName)
    {
        // JObject.Parse throws for non-object JSON; that is handled by Dispatch's catch.
        var obj = JObject.Parse(requestJson);
        // A missing key gives null, which becomes "" and fails the next check.
        var auth = (string?)obj["authorization"] ?? "";
        if (string.IsNullOrEmpty(auth))
            return BuildError(currentPath, StatusApi.Error, ErrorMessages.LoginInfoInvalid, svcName);

        try
        {
            var decoded = DecodeBase64Ascii(auth);
            // Exactly two parts are required, so a password containing ':' is rejected; e.g.
            // "dXNlcjpwYXNz" decodes to "user:pass", giving user "user" and password "pass".
            var parts = decoded.Split(':');
            if (parts.Length != 2)
                return BuildError(currentPath, StatusApi.Error, ErrorMessages.LoginInfoInvalid, svcName);

            var username = parts[0];
            var password = parts[1];

            if (currentPath is "/BelsaVex_exportInvoice" or "/BelsaVex_cancelInvoice")
            {
                // The whole original body is forwarded, and the action is the path without
                // slashes, e.g. "BelsaVex_exportInvoice"; no response body is produced.
                _invoiceIntegrationHandler.SendInvoice(requestJson, username, password, currentPath.Replace("/", ""));
                return null;
            }

            return BuildError(currentPath, StatusApi.Error, ErrorMessages.WsLinkNotFound, svcName);
        }
        catch (FormatException)
        {
            // Reached when the authorization value is not valid Base64.
            return BuildError(currentPath, StatusApi.Error, ErrorMessages.LoginInfoInvalid, svcName);
        }
    }

    /// <summary>
    /// Runs a preview call; a thrown exception becomes an error response, while a non-success
    /// result is only logged and still returned through BuildSuccess with its own status.
    /// </summary>
    private string LogPreviewErrorIfAny(string currentPath, string svcName, Func<HandlerResult> call)
    {
        HandlerResult result;
        try
        {
            result = call();
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.ConvertError), ex,
                "[{Svc}][{ReasonCode}]", svcName, SignLogReasons.ConvertError);
            return BuildError(currentPath, StatusApi.Error, MapExceptionMessage(ex), svcName);
        }

        if (result.Status != StatusApi.Success)
        {
            _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.ConvertError),
                "[{Svc}][{ReasonCode}] {Desc}", svcName, SignLogReasons.ConvertError, result.Description);
        }
        return BuildSuccess(svcName, result);
    }

    private static string BuildSuccess(string svcName, HandlerResult result)
    {
        // The property names below are the JSON keys; a null data or cert is written as null.
        return JsonSerializer.Serialize(new
        {
            svcName,
            status = result.Status,
            description = result.Description,
            data = result.Data,
            cert = result.Cert
        });
    }

    /// <summary>
    /// Same shape as BuildSuccess but without the data field.
    /// </summary>
    private static string BuildGetCertificate(string currentPath, string svcName, HandlerResult result)
    {
        if (result.Status != StatusApi.Success)
            return BuildError(currentPath, result.Status, result.Description, svcName);

        return JsonSerializer.Serialize(new
        {
            svcName,
            status = result.Status,
            description = result.Description,
            cert = result.Cert
        });
    }

    private static string BuildError(string currentPath, string status, string description, string svcName)
    {
        // Root requests echo the caller's service name, which is "" if the failure came before
        // SvcName was read; every other path reports "ESIGN".
        if (currentPath == "/")
        {
            return JsonSerializer.Serialize(new
            {
                svcName,
                status,
                description
            });
        }

        return JsonSerializer.Serialize(new
        {
            svcName = "ESIGN",
            status,
            description
        });
    }

    /// <summary>
    /// Matches exception message text; a user cancellation maps to an empty description, and
    /// anything unrecognised maps to InputDataInvalid.
    /// </summary>
    private static string MapExceptionMessage(Exception ex)
    {
        if (ex.Message.Contains("Cannot find a smart card reader."))
            return ErrorMessages.UsbTokenNotConnected;
        if (ex.Message.Contains("The action was cancelled by the user."))
            return "";
        return ErrorMessages.InputDataInvalid;
    }

    private static string DecodeBase64Ascii(string value)
    {
        // Throws FormatException on invalid Base64; ASCII decoding turns every byte above 0x7F
        // into '?'.
        var bytes = Convert.FromBase64String(value);
        return Encoding.ASCII.GetString(bytes);
    }
}
