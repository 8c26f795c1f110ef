// Stand-in for the booking API's device clients, SMS sign-in and OAuth tokens, user profile, payment cards, app configuration and terms texts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace BookingApi
{
    public static class AccountEndpoints
    {
        public static void Map(RouteGroupBuilder api, WebApplication app, Store store)
        {
            api.MapPost("clients", (DeviceClientRecord client) =>
            {
                if (client == null || client.ClientId == Guid.Empty || string.IsNullOrEmpty(client.ClientSecret))
                {
                    return Results.BadRequest();
                }
                if (store.Clients.TryGetValue(client.ClientId, out var known) && known.ClientSecret != client.ClientSecret)
                {
                    return Results.Conflict();
                }
                store.Clients[client.ClientId] = client;
                return Results.Ok();
            });

            // The SMS gateway stand-in: the code is "sent" by printing it.
            api.MapPost("oauth/sms", (Dictionary<string, string> body) =>
            {
                var phone = Store.Phone(body != null && body.TryGetValue("PhoneNumber", out var p) ? p : null);
                if (phone.Length < 3)
                {
                    return Results.BadRequest();
                }
                var code = RandomNumberGenerator.GetInt32((int)Math.Pow(10, store.Settings.SmsCodeDigits)).ToString("D" + store.Settings.SmsCodeDigits);
                store.SmsCodes[phone] = code;
                Console.WriteLine($"SMS to {phone}: {code}");
                return Results.Ok();
            });

            api.MapPost("oauth/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                Guid.TryParse(form["client_id"], out var clientId);
                if (!store.Clients.TryGetValue(clientId, out var client) || client.ClientSecret != form["client_secret"])
                {
                    return Results.Json(new { error = "invalid_client" }, statusCode: 400);
                }
                switch ((string)form["grant_type"])
                {
                    case "password":
                        var phone = Store.Phone(form["username"]);
                        if (!store.SmsCodes.TryGetValue(phone, out var code) || code != form["password"])
                        {
                            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                        }
                        store.SmsCodes.Remove(phone);
                        return IssueTokens(store, store.GetOrCreateUser(phone), clientId);
                    case "refresh_token":
                        var refresh = (string)form["refresh_token"] ?? "";
                        if (!store.RefreshTokens.TryGetValue(refresh, out var old) || old.ClientId != clientId || old.ExpiresAt <= DateTime.UtcNow)
                        {
                            return Results.Json(new { error = "invalid_grant" }, statusCode: 401);
                        }
                        store.RefreshTokens.Remove(refresh);
                        return IssueTokens(store, old.User, clientId);
                    default:
                        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                }
            });

            api.MapGet("accounts/users/me", (HttpContext c) => Store.User(c).Profile);

            api.MapPut("accounts/users/me", (HttpContext c, UserProfile update) =>
            {
                if (update == null)
                {
                    return Results.BadRequest();
                }
                var p = Store.User(c).Profile;
                if (p.Email != update.Email)
                {
                    p.EmailVerified = false;
                }
                p.Email = update.Email;
                p.PushProvider = update.PushProvider;
                p.GivenName = update.GivenName;
                p.Surname = update.Surname;
                p.HomeAddress = update.HomeAddress;
                p.WorkAddress = update.WorkAddress;
                p.Birthday = update.Birthday;
                p.ProfilePictureUrl = update.ProfilePictureUrl ?? p.ProfilePictureUrl;
                p.CampaignCode = update.CampaignCode;
                p.PreferredPaymentMethod = update.PreferredPaymentMethod;
                p.WantsNewsletterByEmail = update.WantsNewsletterByEmail;
                p.WantsBookingConfirmationByEmail = update.WantsBookingConfirmationByEmail;
                p.PreferredCulture = update.PreferredCulture;
                p.LastHelpOverlaySeenIndex = update.LastHelpOverlaySeenIndex;
                return Results.Ok();
            });

            // One multipart part holding the image bytes (the app adds it without a name).
            api.MapPost("accounts/users/me/profilePicture", async (HttpContext c) =>
            {
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(c.Request.ContentType ?? "").Boundary).Value;
                if (string.IsNullOrEmpty(boundary))
                {
                    return Results.BadRequest();
                }
                var section = await new MultipartReader(boundary, c.Request.Body).ReadNextSectionAsync();
                if (section == null)
                {
                    return Results.BadRequest();
                }
                using var bytes = new MemoryStream();
                await section.Body.CopyToAsync(bytes);
                var user = Store.User(c);
                user.Picture = bytes.ToArray();
                user.PictureType = user.Picture.Length > 3 && user.Picture[0] == 0x89 && user.Picture[1] == 0x50 ? "image/png" : "image/jpeg";
                user.Profile.ProfilePictureUrl = $"{Store.BaseUrl(c.Request)}/pictures/{user.Id}?v={DateTime.UtcNow.Ticks}";
                return Results.Ok();
            });

            // Pictures are public, as image loaders send no token.
            app.MapGet("/pictures/{id:guid}", (Guid id) =>
            {
                var user = store.UsersByPhone.Values.FirstOrDefault(u => u.Id == id && u.Picture != null);
                return user == null ? Results.NotFound() : Results.File(user.Picture, user.PictureType);
            });

            api.MapGet("accounts/users/me/markDelete", (HttpContext c) =>
            {
                var p = Store.User(c).Profile;
                p.TimeOfDeletion = DateTime.UtcNow.AddDays(store.Settings.DeletionGraceDays);
                return new Dictionary<string, DateTime> { { "TimeOfDeletion", p.TimeOfDeletion.Value } };
            });

            api.MapGet("accounts/users/me/cancelDelete", (HttpContext c) =>
            {
                Store.User(c).Profile.TimeOfDeletion = null;
                return Results.Ok();
            });

            api.MapPut("accounts/users/me/pushConfiguration", (HttpContext c, string pushProvider, string pushIdentityName) =>
            {
                if (!Enum.TryParse<PushProviders>(pushProvider, out var provider) || string.IsNullOrEmpty(pushIdentityName))
                {
                    return Results.BadRequest();
                }
                var p = Store.User(c).Profile;
                p.PushProvider = (int)provider;
                p.PushIdentityName = pushIdentityName;
                return Results.Ok();
            });

            api.MapGet("accounts/users/me/business", (HttpContext c) =>
            {
                var business = store.Businesses.FirstOrDefault(b => b.PhoneNumbers.Contains(Store.User(c).Phone));
                return business == null ? Results.NotFound() : Results.Json(new { business.Id, business.Name, business.OrganizationNumber });
            });

            api.MapGet("driver/profile", (HttpContext c) =>
            {
                var user = Store.User(c);
                if (user.Driver == null)
                {
                    return Results.NotFound();
                }
                var d = user.Driver.Data;
                return Results.Json(new { d.IsDeveloper, user.Id, d.GivenName, d.Surname, Vehicles = store.DriverData.Vehicles.Select(DriverEndpoints.VehicleJson) });
            });

            api.MapGet("vehicles/list", () => store.DriverData.Vehicles.Select(DriverEndpoints.VehicleJson));

            api.MapGet("account/payment", (HttpContext c) => Store.User(c).Cards.Select(card => PaymentEndpoints.CardJson(card, Store.BaseUrl(c.Request))));

            api.MapPut("account/payment", (HttpContext c, int id, string newName) =>
            {
                var card = Store.User(c).Cards.FirstOrDefault(x => x.Id == id);
                if (card == null || string.IsNullOrWhiteSpace(newName))
                {
                    return card == null ? Results.NotFound() : Results.BadRequest();
                }
                card.DisplayName = newName.Trim();
                return Results.Ok();
            });

            api.MapDelete("account/payment", (HttpContext c, int id) =>
            {
                var cards = Store.User(c).Cards;
                var card = cards.FirstOrDefault(x => x.Id == id);
                if (card == null)
                {
                    return Results.NotFound();
                }
                cards.Remove(card);
                if (card.IsDefault && cards.Count > 0)
                {
                    cards[0].IsDefault = true;
                }
                return Results.Ok();
            });

            api.MapGet("payment/setDefault", (HttpContext c, int id) =>
            {
                var cards = Store.User(c).Cards;
                if (!cards.Any(x => x.Id == id))
                {
                    return Results.NotFound();
                }
                cards.ForEach(x => x.IsDefault = x.Id == id);
                return Results.Ok();
            });

            // Newest first, one entry per address, from the user's own orders.
            api.MapGet("me/allLatestAddresses", (HttpContext c) =>
            {
                var user = Store.User(c);
                return store.Orders.Where(o => o.UserId == user.Id)
                    .OrderByDescending(o => o.PlacedAt)
                    .SelectMany(o => new[] { o.To, o.From })
                    .Where(a => a != null)
                    .GroupBy(a => (a.Latitude, a.Longitude)).Select(g => g.First())
                    .Select(a => new { a.Latitude, a.Longitude, a.StreetName, a.HouseNumber, SpecificStreet = a.FriendlyName, a.ZipCode, Municipality = a.City });
            });

            api.MapGet("appConfiguration/mine", () => store.AppConfiguration);

            // Each text is HTML sent as one JSON string.
            api.MapGet("terms/terms", () => Results.Json(store.Text("terms.html")));
            api.MapGet("terms/privacy", () => Results.Json(store.Text("privacy.html")));
            api.MapGet("terms/faq", () => Results.Json(store.Text("faq.html")));
        }

        private static IResult IssueTokens(Store store, UserRecord user, Guid clientId)
        {
            var access = Store.NewToken();
            var refresh = Store.NewToken();
            store.AccessTokens[access] = new TokenRecord { User = user, ClientId = clientId, ExpiresAt = DateTime.UtcNow.AddSeconds(store.Settings.AccessTokenSeconds) };
            store.RefreshTokens[refresh] = new TokenRecord { User = user, ClientId = clientId, ExpiresAt = DateTime.UtcNow.AddDays(store.Settings.RefreshTokenDays) };
            return Results.Json(new Dictionary<string, object>
            {
                { "access_token", access },
                { "refresh_token", refresh },
                { "expires_in", store.Settings.AccessTokenSeconds },
                { "token_type", "bearer" }
            });
        }

        private enum PushProviders
        {
            NONE,
            URBANAIRSHIP,
            FIREBASE
        }
    }
}
