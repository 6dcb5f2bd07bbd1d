/*
 * Credentials body for the login POST, serialized with lowercase username and password keys.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.ZennoRa.Models
{
public class LoginRequest
{
    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }
}
}
