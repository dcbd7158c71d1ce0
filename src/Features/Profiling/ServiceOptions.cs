/*
 * Options struct with a single flag. default(ServiceOptions) has BustCache false.
 */
namespace CalroLia.Features.Profiling
{
    public struct ServiceOptions
    {
        public bool BustCache;
    }
}
