/*
 * Login reply whose properties bind by JSON name; GetSales reads only token.
 */
namespace Resto.Front.Api.ZennoRa.Models
{
    public class LoginResponse
    {
        public string token { get; set; }
        public string jwt { get; set; }
        public string access_key { get; set; }
    }
}
