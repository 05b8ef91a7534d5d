/*
 * Runs a small HTTP service on port 8052 that takes JSON POST bodies, turns them into Zatca2Lib
 * calls and sends back a JSON reply. Main accepts connections in an endless loop and hands each
 * one to ProcessHttpListenerContextAsync without waiting, so requests can run at the same time.
 * POST /onboard runs onboarding and returns the serialized ZatcaApi state. POST /send rebuilds a
 * ZatcaApi from that state, builds a ZatcaBill from flat fields and optional arrays, and sends it
 * with the caller's last hash and sequence. No state is kept between requests, and every reply
 * uses HTTP status 200, including errors and unknown routes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zatca2Lib;

class Program
{
    static async Task Main(string[] args)
    {
        using HttpListener listener = new HttpListener();
        // The "*" host part matches any host name on port 8052.
        listener.Prefixes.Add("http://*:8052/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // The task is discarded instead of awaited, so the loop goes straight back to
            // accepting the next connection. Exceptions that escape the handler are not observed
            // here.
            _ = ProcessHttpListenerContextAsync(context);
        }
    }

    internal static async Task ProcessHttpListenerContextAsync(HttpListenerContext context)
    {
        // A default result is serialized up front so responseText always holds a value. For /send,
        // a failure later overwrites only the status and errorMessage of this same object.
        ZatcaResult res = new ZatcaResult();
        string responseText = JsonConvert.SerializeObject(res);

        // get data from http request
        if (context.Request.HttpMethod.ToLower() == "post"
            && context.Request.Url.AbsolutePath == "/send")
        {
            try
            {
                // The whole body is buffered in memory and then decoded with the request's
                // declared encoding.
                MemoryStream ms = new MemoryStream();
                context.Request.InputStream.CopyTo(ms);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                System.IO.StreamReader rd = new System.IO.StreamReader(ms, context.Request.ContentEncoding);
                string str = await rd.ReadToEndAsync();
                rd.Dispose();
                ms.Dispose();

                // get data
                JObject obj = JObject.Parse(str);
                
                // api
                ZatcaApi api = new ZatcaApi();
                // The onboarding string is meant to be the onboarding_data value that /onboard
                // returned. A missing key becomes an empty string.
                api.FromString(obj.Value<string>("onboarding_data") ?? string.Empty);
                
                // invoice
                ZatcaBill bill = new ZatcaBill();
                // Each missing top-level string field is turned into an empty string, so none of
                // these bill properties is set to null.
                bill.SellerInfo.ID = obj.Value<string>("seller_id") ?? string.Empty;
                bill.SellerInfo.IDType = obj.Value<string>("seller_id_type") ?? string.Empty;
                bill.SellerInfo.Street = obj.Value<string>("seller_street") ?? string.Empty;
                bill.SellerInfo.BuildingNumber = obj.Value<string>("seller_building") ?? string.Empty;
                bill.SellerInfo.PlotIdentification = obj.Value<string>("seller_plot_id") ?? string.Empty;
                bill.SellerInfo.CitySubdivisionName = obj.Value<string>("seller_city_sub") ?? string.Empty;
                bill.SellerInfo.CityName = obj.Value<string>("seller_city") ?? string.Empty;
                bill.SellerInfo.PostalZone = obj.Value<string>("seller_postal") ?? string.Empty;
                bill.SellerInfo.Country = obj.Value<string>("seller_country") ?? string.Empty;
                bill.SellerInfo.Name = obj.Value<string>("seller_name") ?? string.Empty;
                bill.BuyerInfo.ID = obj.Value<string>("buyer_id") ?? string.Empty;
                bill.BuyerInfo.IDType = obj.Value<string>("buyer_id_type") ?? string.Empty;
                bill.BuyerInfo.Name = obj.Value<string>("buyer_name") ?? string.Empty;
                bill.BuyerInfo.Street = obj.Value<string>("buyer_street") ?? string.Empty;
                bill.BuyerInfo.Country = obj.Value<string>("buyer_country") ?? string.Empty;
                bill.BuyerInfo.BuildingNumber = obj.Value<string>("buyer_building") ?? string.Empty;
                bill.BuyerInfo.PlotIdentification = obj.Value<string>("buyer_plot_id") ?? string.Empty;
                bill.BuyerInfo.CitySubdivisionName = obj.Value<string>("buyer_city_sub") ?? string.Empty;
                bill.BuyerInfo.CityName = obj.Value<string>("buyer_city") ?? string.Empty;
                bill.BuyerInfo.PostalZone = obj.Value<string>("buyer_postal") ?? string.Empty;
                bill.BuyerInfo.VatID = obj.Value<string>("buyer_vat_id") ?? string.Empty;
                bill.ReferenceNumber = obj.Value<string>("refnum") ?? string.Empty;
                bill.Uuid = obj.Value<string>("uuid") ?? string.Empty;
                string timestr = obj.Value<string>("datetime") ?? "";
                try
                {
                    // The time must match "yyyy-MM-dd HH:mm:ss" exactly, with 24-hour hours. A
                    // missing or differently formatted value throws here.
                    bill.Time = DateTime.ParseExact(timestr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    // The fallback is the server's local current time, so a bad datetime does not
                    // fail the request.
                    bill.Time = DateTime.Now;
                }
                // A missing is_simplified becomes false, and a missing currency_to_sar becomes 0.
                bill.IsSimplified = obj.Value<bool>("is_simplified");
                bill.Currency = obj.Value<string>("currency") ?? string.Empty;
                bill.CurrencyToSAR = obj.Value<double>("currency_to_sar");
                var bill_type = obj.Value<string>("bill_type") ?? string.Empty;
                // The match is case-sensitive: only "credit" and "debit" select a note. Any other
                // value, including empty, gives an ordinary invoice.
                bill.BillType = (bill_type == "credit")
                    ? BillType.CreditNote
                    : ((bill_type == "debit") ? BillType.DebitNote : BillType.Invoice);
                bill.CreditDebitReason = obj.Value<string>("credit_debit_reason") ?? string.Empty;
                bill.PaymentMeansCode = obj.Value<string>("payment_means_code") ?? string.Empty;
                bill.CreditDebitOrgBillReferenceNum = obj.Value<string>("credit_debit_org_num") ?? string.Empty;
                string orgDatestr = obj.Value<string>("credit_debit_org_date") ?? "";
                try
                {
                    // This uses the same fixed format as datetime above.
                    bill.CreditDebitOrgBillDate = DateTime.ParseExact(orgDatestr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    // Unlike the invoice time, a missing or bad original date becomes null and not
                    // the current time.
                    bill.CreditDebitOrgBillDate = null;
                }
                bill.ZeroVatReason = obj.Value<string>("zero_vat_reason") ?? string.Empty;
                bill.ZeroVatReasonCode = obj.Value<string>("zero_vat_reason_code") ?? string.Empty;
                bill.ExemptVatReason = obj.Value<string>("exempt_vat_reason") ?? string.Empty;
                bill.ExemptVatReasonCode = obj.Value<string>("exempt_vat_reason_code") ?? string.Empty;
                bill.OutOfScopeVatReason = obj.Value<string>("out_vat_reason") ?? string.Empty;
                bill.OutOfScopeVatReasonCode = obj.Value<string>("out_vat_reason_code") ?? string.Empty;
                // The items array is optional. If the key is absent or is not a JSON array, the
                // bill gets no items.
                JArray? arr = obj["items"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        // Categories map as "zero", "exempt" and "out" to their enum values.
                        // Anything else, including null, counts as Standard.
                        var vatCat = item.Value<string>("vat_cat");
                        // Item strings are passed without the empty-string fallback, so an absent
                        // name, unit or reason reaches AddItem as null. Absent numbers arrive as
                        // 0.
                        bill.AddItem(item.Value<string>("name"),
                            item.Value<string>("unit"),
                            item.Value<double>("quantity"),
                            item.Value<double>("price"),
                            item.Value<double>("vat_rate"),
                            item.Value<double>("discount"),
                            item.Value<string>("discount_reason"),
                            item.Value<string>("discount_reason_code"),
                            vatCat == "zero"
                                ? VatCategory.Zero
                                : ((vatCat == "exempt")
                                   ? VatCategory.Exempt
                                   : ((vatCat == "out")
                                   ? VatCategory.OutOfScope
                                   : VatCategory.Standard))
                        );
                    }
                }
                // The same variable is reused for each optional array, and each one is checked on
                // its own.
                arr = obj["discounts"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var vatCat = item.Value<string>("vat_cat") ?? string.Empty;
                        // The category comes first here, before rate and amount, which is a
                        // different order from AddItem.
                        bill.AddDiscount(
                            vatCat == "zero"
                                ? VatCategory.Zero
                                : ((vatCat == "exempt")
                                   ? VatCategory.Exempt
                                   : ((vatCat == "out")
                                   ? VatCategory.OutOfScope
                                   : VatCategory.Standard)),
                            item.Value<double>("vat_rate"),
                            item.Value<double>("amount"),
                            item.Value<string>("reason")
                        );
                    }
                }
                arr = obj["additions"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var vatCat = item.Value<string>("vat_cat") ?? string.Empty;
                        // Additions take a reason code, which discounts do not.
                        bill.AddAddition(
                            vatCat == "zero"
                                ? VatCategory.Zero
                                : ((vatCat == "exempt")
                                   ? VatCategory.Exempt
                                   : ((vatCat == "out")
                                   ? VatCategory.OutOfScope
                                   : VatCategory.Standard)),
                            item.Value<double>("vat_rate"),
                            item.Value<double>("amount"),
                            item.Value<string>("reason"),
                            item.Value<string>("reason_code")
                        );
                    }
                }
                // The caller must keep the previous hash and the sequence number, since this
                // service stores neither. A missing sequence is sent as 0, and a missing hash as
                // an empty string.
                res = await api.SendInvoiceAsync(bill, obj.Value<string>("last_hash") ?? string.Empty, obj.Value<int>("sequence"));
                // The result returned by the library replaces the default object, and its
                // serialized form becomes the reply.
                responseText = JsonConvert.SerializeObject(res);
            }
            catch (Exception ex)
            {
                // Any failure in parsing, building or sending ends up here as status "exp" with
                // the exception message.
                res.status = "exp";
                res.errorMessage = ex.Message;
                responseText = JsonConvert.SerializeObject(res);
            }
        }
        else if (context.Request.HttpMethod.ToLower() == "post"
        && context.Request.Url.AbsolutePath == "/onboard")
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                context.Request.InputStream.CopyTo(ms);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                System.IO.StreamReader rd = new System.IO.StreamReader(ms, context.Request.ContentEncoding);
                string str = await rd.ReadToEndAsync();
                rd.Dispose();
                ms.Dispose();

                // get data
                JObject obj = JObject.Parse(str);
                // A fresh ZatcaApi is created for each request. Its state reaches the client only
                // through api.ToString() below.
                ZatcaApi api = new ZatcaApi();
                // A missing is_production becomes false. Missing string fields are passed as empty
                // strings.
                await api.NewOnboardingAsync(
                        obj.Value<string>("otp") ?? string.Empty,
                        obj.Value<string>("vat_id") ?? string.Empty,
                        obj.Value<string>("organization") ?? string.Empty,
                        obj.Value<string>("business") ?? string.Empty,
                        obj.Value<string>("country") ?? string.Empty,
                        obj.Value<string>("branch") ?? string.Empty,
                        obj.Value<string>("address") ?? string.Empty,
                        obj.Value<string>("unit_name") ?? string.Empty,
                        obj.Value<string>("app_name") ?? string.Empty,
                        obj.Value<string>("app_version") ?? string.Empty,
                        obj.Value<string>("app_copy_sn") ?? string.Empty,
                        obj.Value<bool>("is_production")
                    );
                // On success the reply carries the serialized API state, which the client must
                // pass back as onboarding_data on /send.
                var jo = new JObject();
                jo.Add("status", "onboarded");
                jo.Add("error_message", "");
                jo.Add("onboarding_data", api.ToString());
                responseText = jo.ToString();
            }
            catch (Exception ex)
            {
                // The failure reply uses the same three keys as success, so clients can read them
                // the same way.
                var jo = new JObject();
                jo.Add("status", "exp");
                jo.Add("error_message", ex.Message);
                jo.Add("onboarding_data", "");
                responseText = jo.ToString();
            }
        }
        else
        {
            // An unmatched method or path gets a body holding only a status key, while the HTTP
            // status is still 200.
            var jo = new JObject();
            jo.Add("status", "404");
            responseText = jo.ToString();
        }


        // Build a response.
        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseText);
        // The length is taken from the UTF-8 byte count and not the character count, because
        // non-ASCII characters take more than one byte.
        context.Response.ContentLength64 = buffer.Length;
        context.Response.ContentType = "text/json";
        context.Response.StatusCode = 200;
        // Disposing the output stream ends the body, and Close then finishes the response.
        using (System.IO.Stream output = context.Response.OutputStream)
        {
            await output.WriteAsync(buffer, 0, buffer.Length);
        }
        // You must close the output stream.
        context.Response.Close();
    }
}
