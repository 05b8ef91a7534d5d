/*
 * Runs the service end to end against the local ZatcaStub program. The fixture launches both as
 * dotnet child processes, with ZATCA_API_URL pointing at the stub, and waits until each port
 * accepts TCP connections. The tests post JSON to the service and assert on its JSON answers. One
 * test onboards with the right OTP, reports a simplified invoice and clears a credit note chained
 * to it; the others check refusals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Starts the stand-in for the authority on port 18053 and the service, pointed at it, on its
/// port 8052, both as built beside the tests.
/// </summary>
public class ServiceFixture : IDisposable
{
    /// <summary>
    /// Passed to the stub as the only OTP it accepts; OnboardRefusesAWrongOtp sends a different
    /// one.
    /// </summary>
    public const string Otp = "482915";
    readonly Process Stub, Service;

    public ServiceFixture()
    {
        // The stub reads the port from args[0] and the OTP from args[1]. Both processes start
        // before either wait, so they boot in parallel.
        Stub = Start("ZatcaStub.dll", "18053 " + Otp);
        Service = Start("Zatca2Service.dll", "");
        WaitForPort(18053);
        WaitForPort(8052);
    }

    static Process Start(string dll, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {args}");
        // Set for both processes; the service's ZatcaApi reads it, so its calls go to the stub
        // rather than the authority.
        info.Environment["ZATCA_API_URL"] = "http://127.0.0.1:18053";
        return Process.Start(info);
    }

    static void WaitForPort(int port)
    {
        // Retries every 100 ms. Once i reaches 300, about 30 seconds on, the filter stops catching
        // and the SocketException fails the fixture.
        for (int i = 0; ; ++i)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return;
            }
            catch (SocketException) when (i < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        Stub.Kill();
        Service.Kill();
    }
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
    static readonly HttpClient Http = new HttpClient();

    static async Task<JObject> PostAsync(string path, JObject body)
    {
        HttpResponseMessage response = await Http.PostAsync("http://127.0.0.1:8052" + path,
            new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
        // The body is parsed whatever the HTTP status, so refusals are asserted through its
        // fields.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    static JObject Onboarding(string otp) => new JObject
    {
        ["otp"] = otp, ["vat_id"] = "399999999900003", ["organization"] = "Speed Supply LTD", ["business"] = "Supply",
        ["country"] = "SA", ["branch"] = "Riyadh", ["address"] = "RRRD2929", ["unit_name"] = "TST-1-399999999900003",
        ["app_name"] = "POS", ["app_version"] = "1.0", ["app_copy_sn"] = "1"
    };

    [Fact]
    public async Task OnboardRefusesAWrongOtp()
    {
        JObject answer = await PostAsync("/onboard", Onboarding("000000"));

        Assert.Equal("exp", answer.Value<string>("status"));
        // The stub's Invalid-OTP code reaches error_message through the exception text that
        // ZatcaApi.PostAsync throws.
        Assert.Contains("Invalid-OTP", answer.Value<string>("error_message"));
    }

    [Fact]
    public async Task OnboardThenReportAnInvoiceAndClearACreditNote()
    {
        JObject onboarded = await PostAsync("/onboard", Onboarding(ServiceFixture.Otp));
        Assert.Equal("onboarded", onboarded.Value<string>("status"));

        JObject invoice = new JObject
        {
            ["onboarding_data"] = onboarded.Value<string>("onboarding_data"),
            ["seller_name"] = "Speed Supply LTD", ["seller_country"] = "SA", ["refnum"] = "INV-1",
            ["uuid"] = Guid.NewGuid().ToString(), ["datetime"] = "2026-12-13 10:00:00", ["is_simplified"] = true,
            ["currency"] = "SAR", ["currency_to_sar"] = 1, ["sequence"] = 1,
            ["items"] = JArray.Parse("[{'name':'Pen','unit':'PCE','quantity':3,'price':10,'vat_rate':15,'discount':5}," +
                "{'name':'Book','unit':'PCE','quantity':1,'price':40,'vat_rate':15}]"),
            ["discounts"] = JArray.Parse("[{'vat_rate':15,'amount':5,'reason':'Loyalty'}]")
        };
        JObject reported = await PostAsync("/send", invoice);
        Assert.Equal("REPORTED", reported.Value<string>("status"));
        Assert.NotEmpty(reported.Value<string>("qr"));

        invoice["refnum"] = "CN-1";
        invoice["uuid"] = Guid.NewGuid().ToString();
        invoice["is_simplified"] = false;
        invoice["bill_type"] = "credit";
        invoice["credit_debit_reason"] = "Returned goods";
        invoice["payment_means_code"] = "10";
        invoice["credit_debit_org_num"] = "INV-1";
        // The credit note chains to the reported invoice through its hash as last_hash and the
        // next sequence, the state the caller keeps between sends.
        invoice["last_hash"] = reported.Value<string>("hash");
        invoice["sequence"] = 2;
        JObject cleared = await PostAsync("/send", invoice);
        Assert.Equal("CLEARED", cleared.Value<string>("status"));
        // The previous hash must appear in the cleared XML, which the stub returns exactly as it
        // received it.
        Assert.Contains(reported.Value<string>("hash"),
            Encoding.UTF8.GetString(Convert.FromBase64String(cleared.Value<string>("invoice"))));
    }

    [Fact]
    public async Task SendWithoutOnboardingDataAndUnknownPathsAreRefused()
    {
        Assert.Equal("exp", (await PostAsync("/send", new JObject { ["refnum"] = "INV-2" })).Value<string>("status"));
        Assert.Equal("404", (await PostAsync("/status", new JObject())).Value<string>("status"));
    }
}
