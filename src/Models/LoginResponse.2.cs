namespace Resto.Front.Api.ZennoRa.Models
{
    /// <summary>
    /// Names match the JSON keys. GetSales uses only token, as the bearer value.
    /// </summary>
    public class LoginResponse
    {
        public string token { get; set; }
        public string jwt { get; set; }
        public string access_key { get; set; }
    }
}
