/*
 * Drafts an email with an optional recipient, a subject, a built body and attached files, and
 * reports success or failure as a Result.
 */
using CSharpFunctionalExtensions;
using CalroLia.Models.ValueObjects;
using System.IO;

namespace CalroLia.Features.Email
{
    public interface ISendEmail
    {
        Result DraftEmail(Maybe<EmailAddress> to, string subject, TextBuilder body, FileInfo[] attachments);
    }
}
