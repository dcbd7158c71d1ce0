// Part of the sign-in stand-ins (BusinessFitness.Login and BusinessFitness.Identity.DesktopClientCore are not
// served by any registry here): the token they hand out is an unsigned JWT whose sub is the user.
using System;
using System.Text;

namespace BusinessFitness
{
    internal static class UnsignedToken
    {
        public static string Create(string user, TimeSpan lifetime)
        {
            var expires = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
            var payload = $"{{\"sub\":\"{user}\",\"name\":\"{user}\",\"exp\":{expires}}}";
            return Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Encode(payload) + ".";
        }

        private static string Encode(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
