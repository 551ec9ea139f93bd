using System.Net;
using System.Net.Sockets;
using System.Text;
using EldeVex.Core.Acquiring;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Stubs.CardTerminal;
using Xunit;

namespace EldeVex.Tests;

public class AcquiringTests
{
    [Fact]
    public async Task Inpas_terminal_approves_cancels_and_declines_through_the_dc_stand_in()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var stand = new DcTerminal("00012345", TimeSpan.Zero);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = new DcConnection(client, stand).ServeAsync();
            }
        });
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var terminal = AcquiringTerminalFactory.Create(new AcquiringSettingsDto { Provider = " INPAS ", ServiceUrl = $"http://127.0.0.1:{port}/", TimeoutSec = 5 });

            var paid = await terminal.PurchaseAsync(150m, "order-1");
            Assert.True(paid.Approved);
            Assert.Equal(("411111******1111", "00012345"), (paid.MaskedPan, paid.TerminalId));
            Assert.Contains("ОПЛАТА", paid.Receipt);
            Assert.Contains("Сумма: 150.00 RUB", paid.Receipt);

            var cancelled = await terminal.CancelAsync(150m, paid.Reference!, "order-1");
            Assert.True(cancelled.Approved);
            Assert.Equal(paid.Reference, cancelled.Reference);

            var declined = await terminal.PurchaseAsync(123.99m, "order-2");
            Assert.False(declined.Approved);
            Assert.Equal("ОТКАЗАНО (код 05)", declined.DeclineReason);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Theory]
    // XML in windows-1251 with a hex receipt; the Content-Type charset is absent, so the declaration decides.
    [InlineData("""<?xml version="1.0" encoding="windows-1251"?><response><field id="39">1</field><field id="15">00</field><field id="14">123456789012</field><field id="13">A1B2C3</field><field id="10">4111111111111111</field><field id="90" hex="true">305830315E5ECEE4EEE1F0E5EDEE7E</field></response>""", null)]
    // The same reply as JSON in UTF-8, declared by the HTTP charset.
    [InlineData("""{"fields":[{"id":39,"value":"1"},{"id":15,"value":"00"},{"id":14,"value":"123456789012"},{"id":13,"value":"A1B2C3"},{"id":10,"value":"4111 1111 1111 1111"},{"id":90,"value":"0X01^^Одобрено~"}]}""", "utf-8")]
    public void Approved_reply_gives_rrn_auth_code_masked_pan_and_receipt(string reply, string? charset)
    {
        var result = InpasDcCodec.ToResult(InpasDcCodec.Parse(Bytes(reply, charset), charset!), "inpas", "T-1");

        Assert.True(result.Approved);
        Assert.Equal("123456789012", result.Reference);
        Assert.Equal("A1B2C3", result.AuthCode);
        Assert.Equal("411111******1111", result.MaskedPan);
        Assert.Equal("T-1", result.TerminalId);
        Assert.Equal("00", result.DisplayText);
        Assert.Contains("Одобрено", result.Receipt);
    }

    [Theory]
    [InlineData("""<response><field id="39">16</field><field id="15">05</field><field id="27">00012345</field></response>""", "отказано (код 05)", "05")]
    [InlineData("""<response><field id="39">16</field><field id="19">Недостаточно средств</field><field id="15">51</field></response>""", "Недостаточно средств (код 51)", "51")]
    [InlineData("""{"fields":[{"id":39,"value":34}]}""", "нет связи с банком", "34")]
    public void Declined_reply_gives_reason_and_code(string reply, string reason, string code)
    {
        var result = InpasDcCodec.ToResult(InpasDcCodec.Parse(Bytes(reply, null), null!), "inpas", null!);

        Assert.False(result.Approved);
        Assert.Equal(reason, result.DeclineReason);
        Assert.Equal(code, result.DisplayText);
        Assert.Null(result.Reference);
    }

    [Theory]
    [InlineData("""<response><errorcode>16</errorcode></response>""", TerminalException.Kind.Transport)]
    [InlineData("""<response><ErrorCode>3</ErrorCode><ErrorDescription>bad field</ErrorDescription><field id="39">1</field></response>""", TerminalException.Kind.Config)]
    [InlineData("""{"errorcode":"13","errordescription":"Can't open device"}""", TerminalException.Kind.Transport)]
    [InlineData("""{"errorcode":1}""", TerminalException.Kind.Timeout)]
    [InlineData("""<response><errorcode>99</errorcode></response>""", TerminalException.Kind.Protocol)]
    [InlineData("""<response><field id="39">17</field></response>""", TerminalException.Kind.Protocol)]
    [InlineData("""<response></response>""", TerminalException.Kind.Protocol)]
    [InlineData("""OK""", TerminalException.Kind.Protocol)]
    public void Service_error_or_no_outcome_throws_its_kind(string reply, TerminalException.Kind kind)
    {
        var error = Assert.Throws<TerminalException>(() =>
            InpasDcCodec.ToResult(InpasDcCodec.Parse(Bytes(reply, null), null!), "inpas", null!));

        Assert.Equal(kind, error.Failure);
    }

    static byte[] Bytes(string text, string? charset)
        => charset == "utf-8" ? Encoding.UTF8.GetBytes(text) : CyrillicEncoding.Cp1251.GetBytes(text);
}
