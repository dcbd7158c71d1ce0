/*
 * Records who last edited and when, with every value set once in the constructor; ToString joins
 * the given and family names with one space.
 */
using System;

namespace CalroLia.Models
{
    public class LastEditor
    {
        public LastEditor(int userId, string givenName, string familyName, string emailAddress, DateTime editedDateTime)
        {
            UserId = userId;
            GivenName = givenName;
            FamilyName = familyName;
            EmailAddress = emailAddress;
            EditedDateTime = editedDateTime;
        }

        public int UserId { get; private set; }
        public string GivenName { get; private set; }
        public string FamilyName { get; private set; }
        public string EmailAddress { get; private set; }
        public DateTime EditedDateTime { get; private set; }

        public override string ToString()
        {
            // String concatenation treats a null part as empty, so a missing family name leaves a
            // trailing space.
            return GivenName + " " + FamilyName;
        }
    }
}
