/*
 * Holds one client email address, set once in the constructor and read-only afterwards.
 */
namespace CalroLia.Models
{
    public class GetClientEmailAddressResponse
    {
        public GetClientEmailAddressResponse(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        public string EmailAddress { get; }
    }
}
