// Stand-in for the card payment page the app opens (/paymentView, in place of the DIBS card registration) and for Vipps payment initiation and the Vipps app (its payment page, where the user pays or cancels, and its return to the app).
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BookingApi
{
    public class VippsPaymentRecord
    {
        public OrderRecord Order { get; set; }
        public PelvenixOrderRecord PelvenixOrder { get; set; }
        public string CallbackUrl { get; set; }
    }

    public static class PaymentEndpoints
    {
        public static object CardJson(CardRecord card, string baseUrl) => new
        {
            card.Id,
            card.DisplayName,
            card.IsDefault,
            ExpiryDate = new DateTime(card.ExpiryYear, card.ExpiryMonth, 1, 0, 0, 0, DateTimeKind.Utc),
            IconUrl = $"{baseUrl}/paymentView/icons/{card.Brand}.svg"
        };

        public static void Map(RouteGroupBuilder api, WebApplication app, Store store)
        {
            // The app's WebView sends the Bearer header on loads of this page; the form carries the token on to its POST.
            app.MapGet("/paymentView", (HttpRequest request) =>
            {
                var token = Token(request);
                return store.UserFromToken(token) == null ? Page("Not signed in", "<p>Sign in to the app first.</p>", 401) : Form(token, null);
            });

            app.MapPost("/paymentView", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string token = form["token"];
                var user = store.UserFromToken(token);
                if (user == null)
                {
                    return Page("Not signed in", "<p>Sign in to the app first.</p>", 401);
                }
                var number = new string(((string)form["cardNumber"] ?? "").Where(char.IsDigit).ToArray());
                var expiry = ((string)form["expiry"] ?? "").Split('/');
                var now = DateTime.UtcNow;
                if (number.Length < 12 || number.Length > 19 || expiry.Length != 2
                    || !int.TryParse(expiry[0], out var month) || !int.TryParse(expiry[1], out var year) || month < 1 || month > 12)
                {
                    return Form(token, "Enter the card number and the expiry date as MM/YY.");
                }
                year += year < 100 ? 2000 : 0;
                if (year < now.Year || (year == now.Year && month < now.Month))
                {
                    return Form(token, "The card has expired.");
                }
                var brand = number[0] == '4' ? "Visa" : number[0] == '5' ? "MasterCard" : number[0] == '3' ? "Amex" : "Card";
                var name = ((string)form["displayName"] ?? "").Trim();
                var card = new CardRecord
                {
                    Id = store.NewCardId(),
                    Brand = brand,
                    LastDigits = number.Substring(number.Length - 4),
                    ExpiryMonth = month,
                    ExpiryYear = year,
                    HolderName = ((string)form["holderName"] ?? "").Trim(),
                    DisplayName = name.Length > 0 ? name : brand + " ****" + number.Substring(number.Length - 4),
                    IsDefault = user.Cards.Count == 0
                };
                user.Cards.Add(card);
                return Results.Redirect($"/paymentView/done?cardId={card.Id}");
            });

            // The app closes the card window when it reaches one of these two pages.
            app.MapGet("/paymentView/done", (int cardId) => Page("Card added", $"<p>Card {cardId} was added.</p>", 200));
            app.MapGet("/paymentView/cancel", () => Page("Cancelled", "<p>No card was added.</p>", 200));

            app.MapGet("/paymentView/icons/{brand}.svg", (string brand) => Results.Text(
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"32\"><rect width=\"48\" height=\"32\" rx=\"4\" fill=\"#1a3d7c\"/><text x=\"24\" y=\"20\" font-size=\"9\" fill=\"#fff\" text-anchor=\"middle\">{WebUtility.HtmlEncode(brand)}</text></svg>",
                "image/svg+xml"));

            api.MapPost("payment/vipps/initiate", (HttpContext c, Guid? orderId, string orderNumber, string callbackUrl) =>
            {
                var user = Store.User(c);
                var payment = new VippsPaymentRecord { CallbackUrl = callbackUrl };
                if (orderId != null)
                {
                    payment.Order = store.Orders.FirstOrDefault(o => o.Id == orderId && o.UserId == user.Id && o.PaymentMethod == PaymentMethods.Vipps && o.PaidAt == null && o.CanceledAt == null);
                }
                else
                {
                    payment.PelvenixOrder = store.PelvenixOrders.FirstOrDefault(o => o.OrderNumber == orderNumber && o.UserId == user.Id && o.PaymentMethod == PaymentMethods.Vipps && o.Status == PelvenixOrderStatus.None);
                }
                if ((payment.Order == null && payment.PelvenixOrder == null) || string.IsNullOrEmpty(callbackUrl))
                {
                    return Results.BadRequest();
                }
                var id = Store.NewToken();
                store.VippsPayments[id] = payment;
                return Results.Json($"{Store.BaseUrl(c.Request)}/vipps/{id}");
            });

            // The Vipps app: the payment URL shows what is to be paid; the user's Pay (status=success) pays, Cancel refuses,
            // and either sends the app back to its callback link.
            app.MapGet("/vipps/{id}", (string id, string status) =>
            {
                if (!store.VippsPayments.TryGetValue(id, out var payment))
                {
                    return Results.NotFound();
                }
                if (status == null)
                {
                    var (o, p) = (payment.Order, payment.PelvenixOrder);
                    var what = o != null
                        ? $"{o.Company.Name}, trip {o.BookingNumber}: {o.Amount.ToString("0.00", CultureInfo.InvariantCulture)} {o.Company.Currency}"
                        : $"{p.Company.Name} to {p.Company.Destination}, {p.Seats + p.WheelChairs} ticket(s), order {p.OrderNumber}: {(p.Seats + p.WheelChairs) * p.Company.TicketPrice} NOK";
                    return Page("Vipps", $"<p>{WebUtility.HtmlEncode(what)}</p><p><a href=\"/vipps/{id}?status=success\">Pay</a> <a href=\"/vipps/{id}?status=cancel\">Cancel</a></p>", 200);
                }
                // Any request to this URL that carries a status settles the payment, with no
                // sign-in and no check of who sends it, unlike the Vipps app, where the user
                // confirms the payment there. Every status other than "success" counts as a
                // cancel.
                store.VippsPayments.Remove(id);
                var success = status == "success";
                if (payment.Order != null)
                {
                    if (success)
                    {
                        payment.Order.PaidAt = DateTime.UtcNow;
                    }
                    else
                    {
                        payment.Order.CanceledAt = DateTime.UtcNow;
                    }
                }
                else
                {
                    payment.PelvenixOrder.Status = success ? PelvenixOrderStatus.Booked : PelvenixOrderStatus.PaymentFailed;
                }
                var callback = payment.CallbackUrl.Contains("%3A", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(payment.CallbackUrl) : payment.CallbackUrl;
                return Results.Redirect(callback + (callback.Contains('?') ? "&" : "?") + "status=" + (success ? "success" : "cancel"));
            });
        }

        private static string Token(HttpRequest request)
        {
            var header = (string)request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : (string)request.Query["token"];
        }

        private static IResult Form(string token, string error) => Page("Add payment card",
            (error == null ? "" : $"<p style=\"color:#b00\">{WebUtility.HtmlEncode(error)}</p>") +
            "<form method=\"post\" action=\"/paymentView\">" +
            $"<input type=\"hidden\" name=\"token\" value=\"{WebUtility.HtmlEncode(token)}\">" +
            "<p><label>Card number<br><input name=\"cardNumber\" inputmode=\"numeric\" autocomplete=\"cc-number\"></label></p>" +
            "<p><label>Expiry (MM/YY)<br><input name=\"expiry\" autocomplete=\"cc-exp\"></label></p>" +
            "<p><label>Name on card<br><input name=\"holderName\" autocomplete=\"cc-name\"></label></p>" +
            "<p><label>Card name in the app (optional)<br><input name=\"displayName\"></label></p>" +
            "<p><button type=\"submit\">Add card</button> <a href=\"/paymentView/cancel\">Cancel</a></p></form>", 200);

        private static IResult Page(string title, string body, int statusCode) => Results.Content(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>{title}</title></head><body><h1>{title}</h1>{body}<p><small>Payment stand-in</small></p></body></html>",
            "text/html", null, statusCode);
    }
}
