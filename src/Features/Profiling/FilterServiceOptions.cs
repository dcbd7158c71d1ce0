/*
 * Holds the flags passed to filter-service calls. As a struct, its default value leaves both
 * BustCache and DocumentFilters false.
 */
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;

namespace CalroLia.Features.Profiling
{
    public struct FilterServiceOptions
    {
        public bool BustCache;
        public bool DocumentFilters;
    }
}
