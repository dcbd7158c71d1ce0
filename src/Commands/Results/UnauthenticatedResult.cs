/*
 * Declares an empty class that carries no data beyond its type.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Commands.Results
{
    public class UnauthenticatedResult
    {
    }
}
