/*
 * A mutable record of one file action, with nullable ids so a document, template or user may be
 * absent.
 */
using System;

namespace CalroLia.Models
{
    public class FileAuditRecord
    {
        public string Action { get; set; }
        public int? DocumentId { get; set; }
        public int? TemplateId { get; set; }
        public int? UserId { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
