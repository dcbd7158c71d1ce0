/*
 * Opens a draft email for the user, preferring Outlook through COM automation and falling back to
 * the system mailto handler when Outlook can't be obtained. DraftEmail asks GetOutlook for an
 * Outlook Application, and a failure there is only logged, so control moves on to the fallback.
 * With an Application, DraftOutlookEmail builds, saves and displays a mail item with attachments;
 * without one, DraftSystemEmail launches a mailto URI, which carries no attachments. The
 * Application and the mail item are released in finally blocks, and exceptions become failed
 * Results instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using CSharpFunctionalExtensions;

using CalroLia.Models.ValueObjects;

using Microsoft.Office.Interop.Outlook;

using Serilog;

namespace CalroLia.Features.Email
{
    class EmailSender : ISendEmail
    {
        public Result DraftEmail(Maybe<EmailAddress> to, string subject, TextBuilder body, FileInfo[] attachments)
        {
            Application app = null;

            try
            {
                // This inner catch leaves app null, so a failed Outlook lookup falls back to
                // mailto instead of failing the whole draft.
                try
                {
                    app = GetOutlook();
                }
                catch (System.Exception exception)
                {
                    Log.Error(exception, "Error whilst getting Outlook during preparation for draft email.");
                }

                if (app != null)
                {
                    return DraftOutlookEmail(app, to, subject, body, attachments);
                }
                else
                {
                    return DraftSystemEmail(to, subject, body);
                }
            }
            catch (System.Exception exception)
            {
                Log.Error(exception, "Unable to prepare draft email.");
                return Result.Failure("Unable to prepare draft email.");
            }
            finally
            {
                if (app != null)
                {
                    // The Application is released whichever branch ran, including when drafting
                    // threw.
                    Marshal.ReleaseComObject(app);
                }
            }
        }

        private static Application GetOutlook()
        {
            Application app;
            // A running OUTLOOK process is attached to; otherwise a new instance is created from
            // its COM class id.
            if (Process.GetProcessesByName("OUTLOOK").Any())
            {
                app = Marshal.GetActiveObject("Outlook.Application") as Application;
            }
            else
            {
                var outlookAppType = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
                app = (Application)Activator.CreateInstance(outlookAppType);
                // force Outlook to initialise by getting default Inbox
                var ns = app.GetNamespace("MAPI");
                // Fetching the Inbox makes the new instance initialise before a mail item is
                // created.
                ns.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                Marshal.ReleaseComObject(ns);
            }
            return app;
        }

        private static Result DraftSystemEmail(Maybe<EmailAddress> to, string subject, TextBuilder body)
        {
            // Only the subject is escaped here, and a null subject becomes empty; with no address
            // the URI starts "mailto:?subject=".
            Process.Start($"mailto:{(to.HasValue ? (string)to.Value : string.Empty)}?subject={Uri.EscapeDataString(subject ?? string.Empty)}&body={body.ToUriString()}");
            return Result.Success();
        }

        private static Result DraftOutlookEmail(Application app, Maybe<EmailAddress> to, string subject, TextBuilder content, FileInfo[] attachments)
        {
            MailItem mail = null;

            try
            {
                int attachmentCount;
                mail = app.CreateItem(OlItemType.olMailItem) as MailItem;
                if (mail == null)
                {
                    return Result.Failure("Unable to create mail item in Outlook");
                }

                mail.To = to.HasValue ? (string)to.Value : string.Empty;
                mail.Subject = subject;

                if (attachments.Any())
                {
                    attachmentCount = 1;
                    // Positions count up from 1, so three files go to positions 1, 2 and 3, each
                    // shown under its file name.
                    Array.ForEach(attachments, attachment => mail.Attachments.Add(attachment.FullName, OlAttachmentType.olByValue, attachmentCount++, attachment.Name));
                }

                mail.Save();
                ((_MailItem)mail).Display(false);

                // The HTML content is put ahead of whatever HTMLBody holds once the item has been
                // saved and displayed.
                mail.HTMLBody = $"{content.ToHtmlString()}{mail.HTMLBody}";

                return Result.Success();
            }
            catch (System.Exception exception)
            {
                Log.Error(exception, "Error creating mail item");
                return Result.Failure("Error creating mail item");
            }
            finally
            {
                if (mail != null)
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }
    }
}
