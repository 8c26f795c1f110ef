// Stand-in state of the booking API: the seed data read from Data/*.json and everything the requests create, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace BookingApi
{
    public class Settings
    {
        public int AccessTokenSeconds { get; set; }
        public int RefreshTokenDays { get; set; }
        public int SmsCodeDigits { get; set; }
        public int DeletionGraceDays { get; set; }
        public double SpeedKmh { get; set; }
        public List<string> DeveloperPhoneNumbers { get; set; } = new List<string>();
        public int AssignSeconds { get; set; }
        public int DriveToPickupSeconds { get; set; }
        public int WaitAtPickupSeconds { get; set; }
        public double TripSecondsPerKm { get; set; }
        public double CarStartKm { get; set; }
        public int RecentlyFinishedMinutes { get; set; }
        // Values (JSON) that replace those in Data/appConfiguration.json, e.g. --AppConfiguration:Status 5.
        public Dictionary<string, string> AppConfiguration { get; set; } = new Dictionary<string, string>();
    }

    public class DeviceClientRecord
    {
        public Guid ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientSecret { get; set; }
    }

    public class TokenRecord
    {
        public UserRecord User { get; set; }
        public Guid ClientId { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// The profile as the app reads it (SelvinoUserProfile); the first block is also the PUT body (SelvinoUserUpdate).
    /// </summary>
    public class UserProfile
    {
        public string Email { get; set; }
        public int PushProvider { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public JsonNode HomeAddress { get; set; }
        public JsonNode WorkAddress { get; set; }
        public DateTime? Birthday { get; set; }
        public string ProfilePictureUrl { get; set; }
        public string CampaignCode { get; set; }
        public int PreferredPaymentMethod { get; set; }
        public bool? WantsNewsletterByEmail { get; set; }
        public bool? WantsBookingConfirmationByEmail { get; set; }
        public string PreferredCulture { get; set; }
        public int LastHelpOverlaySeenIndex { get; set; }

        public string LoginPhoneNumber { get; set; }
        public bool EmailVerified { get; set; }
        public Guid Id { get; set; }
        public string InvitationCode { get; set; }
        public bool PhoneNumberVerified { get; set; }
        public bool HasPin { get; set; }
        public bool IsDeveloper { get; set; }
        public string PushIdentityName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? TimeOfDeletion { get; set; }
    }

    public class CardRecord
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Brand { get; set; }
        public string LastDigits { get; set; }
        public int ExpiryMonth { get; set; }
        public int ExpiryYear { get; set; }
        public string HolderName { get; set; }
        public bool IsDefault { get; set; }
    }

    public class UserRecord
    {
        public UserProfile Profile { get; set; }
        public string Phone => Profile.LoginPhoneNumber;
        public Guid Id => Profile.Id;
        public List<CardRecord> Cards { get; } = new List<CardRecord>();
        public byte[] Picture { get; set; }
        public string PictureType { get; set; }
        /// <summary>
        /// Set for the phone numbers listed in Data/driver.json.
        /// </summary>
        public DriverRecord Driver { get; set; }
    }

    public class Store
    {
        public static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public Settings Settings { get; }
        public string DataFolder { get; }
        public JsonNode AppConfiguration { get; }
        public PricingData Pricing { get; }
        public ZoneData Zones { get; }
        public List<AddressData> Addresses { get; }
        public DriverData DriverData { get; }
        public PelvenixData Pelvenix { get; }
        public MiritecData Miritec { get; }
        public List<BusinessData> Businesses { get; }

        public Dictionary<Guid, DeviceClientRecord> Clients { get; } = new Dictionary<Guid, DeviceClientRecord>();
        public Dictionary<string, string> SmsCodes { get; } = new Dictionary<string, string>();
        public Dictionary<string, TokenRecord> AccessTokens { get; } = new Dictionary<string, TokenRecord>();
        public Dictionary<string, TokenRecord> RefreshTokens { get; } = new Dictionary<string, TokenRecord>();
        public Dictionary<string, UserRecord> UsersByPhone { get; } = new Dictionary<string, UserRecord>();
        public List<OrderRecord> Orders { get; } = new List<OrderRecord>();
        public List<PelvenixOrderRecord> PelvenixOrders { get; } = new List<PelvenixOrderRecord>();
        public List<MiritecTripRecord> MiritecTrips { get; } = new List<MiritecTripRecord>();
        public Dictionary<string, VippsPaymentRecord> VippsPayments { get; } = new Dictionary<string, VippsPaymentRecord>();

        private int nextCardId = 1;
        private int nextBookingNumber = 100001;

        public Store(Settings settings, string dataFolder)
        {
            Settings = settings;
            DataFolder = dataFolder;
            AppConfiguration = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "appConfiguration.json")));
            foreach (var setting in settings.AppConfiguration)
            {
                AppConfiguration[setting.Key] = JsonNode.Parse(setting.Value);
            }
            Pricing = Read<PricingData>("pricing.json");
            Zones = Read<ZoneData>("zones.json");
            Addresses = Read<List<AddressData>>("addresses.json");
            DriverData = Read<DriverData>("driver.json");
            Pelvenix = Read<PelvenixData>("pelvenix.json");
            Miritec = Read<MiritecData>("miritec.json");
            Businesses = Read<List<BusinessData>>("businesses.json");
        }

        public string Text(string file) => File.ReadAllText(Path.Combine(DataFolder, file));

        public int NewCardId() => nextCardId++;

        public string NewBookingNumber() => (nextBookingNumber++).ToString();

        public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace("+", "-").Replace("/", "_").TrimEnd('=');

        /// <summary>
        /// The user of a valid, unexpired Bearer token, or null.
        /// </summary>
        public UserRecord UserFromAuthorization(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return UserFromToken(authorization.Substring(7).Trim());
        }

        public UserRecord UserFromToken(string token)
        {
            if (token != null && AccessTokens.TryGetValue(token, out var record) && record.ExpiresAt > DateTime.UtcNow)
            {
                return record.User;
            }
            return null;
        }

        /// <summary>
        /// The signed-in user, put on the request by the Bearer check in Program.
        /// </summary>
        public static UserRecord User(HttpContext context) => (UserRecord)context.Items["User"];

        /// <summary>
        /// The user for a phone number, created on its first sign-in.
        /// </summary>
        public UserRecord GetOrCreateUser(string phone)
        {
            if (!UsersByPhone.TryGetValue(phone, out var user))
            {
                user = new UserRecord
                {
                    Profile = new UserProfile
                    {
                        Id = Guid.NewGuid(),
                        LoginPhoneNumber = phone,
                        PhoneNumberVerified = true,
                        CreatedAt = DateTime.UtcNow,
                        InvitationCode = phone.Length > 4 ? "INV" + phone.Substring(phone.Length - 4) : "INV" + phone,
                        IsDeveloper = Settings.DeveloperPhoneNumbers.Contains(phone)
                    }
                };
                var driver = DriverData.Drivers.FirstOrDefault(d => d.PhoneNumber == phone);
                if (driver != null)
                {
                    user.Driver = new DriverRecord { Data = driver };
                }
                UsersByPhone[phone] = user;
            }
            return user;
        }

        /// <summary>
        /// Times in query strings: "o" or DateTime.ToString(InvariantCulture), taken as UTC unless they carry an offset.
        /// </summary>
        public static DateTime? Time(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : (DateTime?)null;

        public static string Phone(string raw) => (raw ?? "").Replace(" ", "").Trim();

        public static string BaseUrl(HttpRequest request) => request.Scheme + "://" + request.Host;

        private T Read<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(DataFolder, file)), ReadOptions);
    }

    public class CompanyData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string LogoUrl { get; set; }
        public double Rating { get; set; }
        public string Category { get; set; }
        public string Currency { get; set; }
        public double StartFee { get; set; }
        public double PerKm { get; set; }
        public double PerMinute { get; set; }
        public double TaxPercentage { get; set; }
        public int MaxPassengers { get; set; }
        public bool CanOrderInApp { get; set; }
        public bool CanAddCampaignCode { get; set; }
        public bool CanAddMessageToCar { get; set; }
        public bool IsElectricVehicle { get; set; }
        public List<int> PaymentMethods { get; set; } = new List<int>();
        public List<string> Cars { get; set; } = new List<string>();
    }

    public class CategoryData
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string BadgeUrl { get; set; }
    }

    public class CampaignData
    {
        public string Code { get; set; }
        public int DiscountType { get; set; }
        public double Discount { get; set; }
    }

    public class PricingData
    {
        public List<CompanyData> Companies { get; set; }
        public List<CategoryData> Categories { get; set; }
        public List<CampaignData> Campaigns { get; set; }
    }

    public class ServiceData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<JsonObject> Zones { get; set; }
        public List<List<Guid>> ZoneSets { get; set; }
    }

    public class ZoneData
    {
        public List<ServiceData> Services { get; set; }
    }

    public class AddressData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Street { get; set; }
        public string HouseNumber { get; set; }
        public string PostCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }

    public class BusinessData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string OrganizationNumber { get; set; }
        public List<string> PhoneNumbers { get; set; } = new List<string>();
    }
}
