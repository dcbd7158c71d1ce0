/*
 * Describes one stored document or template file through settable fields, and derives the file's
 * kind from them. The file type number decides whether it counts as a document or a template. The
 * extension of FileName decides whether it counts as a Word or Excel file. The derived properties
 * are computed on every read, so changing FileTypeId or FileName changes them at once.
 */
using System;
using System.IO;
using CalroLia.Helpers;
using CalroLia.Services;

namespace CalroLia.Models
{
    public class FileInformation
    {
        /// <summary>
        /// Compared against FileTypeIds: 2 makes IsADocument true, 1 makes IsATemplate true, and
        /// any other value makes both false.
        /// </summary>
        public int FileTypeId { get; set; }

        /// <summary>
        /// DocumentId or TemplateId
        /// </summary>
        public int FileId { get; set; } // DocumentId or TemplateId

        /// <summary>
        /// FileName may contain profiled filename or just filename, if carrying out backup then don't modify the filename
        /// </summary>
        public string FileName { get; set; }
        public long Size { get; set; }
        public string Description { get; set; }
        public string Sha1 { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public string LocalFullPath { get; set; } // Assigned when File Backup service creates local backup 
        /// <summary>
        /// Recomputed on each read from LocalFullPath and FileName through FileNameHelper.
        /// </summary>
        public string FullLocalPathAndFilename => FileNameHelper.GetFullLocalPathAndFilename(LocalFullPath, FileName);
        public int ClientId { get; set; }
        public bool IsADocument => FileTypeId == FileTypeIds.Document;
        public bool IsATemplate => FileTypeId == FileTypeIds.Template;

        public bool IsAnExcelFile => HasFileGotAnExcelExtension();
        public bool IsAWordFile => HasFileGotAWordExtension();

        private bool HasFileGotAWordExtension()
        {
            const string docx = ".docx";
            const string doc = ".doc";
            const string docb = ".docb";
            const string docm = ".docm";
            const string dot = ".dot";
            const string dotm = ".dotm";
            const string dotx = ".dotx";
            const string wbk = ".wbk";
            
            // Path.GetExtension returns the last dot segment with its dot, or an empty string when
            // there is none, which matches no case below.
            var extension = Path.GetExtension(FileName);

            // Only a null FileName gives a null extension here.
            if (extension == null) return false;

            // Lower-casing first makes the match case-insensitive: "Report.DOCX" gives ".docx" and
            // returns true, while "Report.docx.bak" gives ".bak" and returns false.
            switch (extension.ToLower())
            {
                case docx:
                case doc:
                case docb:
                case docm:
                case dot:
                case dotm:
                case dotx:
                case wbk:
                    return true;
            }

            return false;
        }

        private bool HasFileGotAnExcelExtension()
        {
            const string xls = ".xls";
            const string xlw = ".xlw"; 
            const string xlsx = ".xlsx"; 
            const string xlsm = ".xlsm";
            const string xlsb = ".xlsb";
            const string xla = ".xla";
            const string xlam = ".xlam";
            const string xlt = ".xlt";
            const string xltx = ".xltx";
            const string xltm = ".xltm";
            const string xlc = ".xlc";

            var extension = Path.GetExtension(FileName);

            if (extension == null) return false;

            // Same lookup as the Word check but against the Excel extensions; "Sheet.XLSX"
            // lowercases to ".xlsx" and returns true.
            switch (extension.ToLower())
            {
                case xls:
                case xlsx: 
                case xlsm:
                case xlsb:
                case xla:
                case xlam:
                case xlt:
                case xltx:
                case xltm:
                case xlc:
                case xlw:
                    return true;
            }

            return false;
        }
    }
}
