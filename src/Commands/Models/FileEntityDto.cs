/*
 * Carries a file entity's numeric Id and Name. Both are settable and are not checked.
 */
using CSharpFunctionalExtensions;
using CalroLia.Models;

namespace CalroLia.Commands.Models
{
    public class FileEntityDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
