/*
 * Supplies current local and UTC times, today's date and an end-of-financial-year value through
 * one injectable interface.
 */
using System;

namespace CalroLia.Features.Clock
{
    public interface IClock
    {
        DateTime Now();
        DateTime Today();
        DateTime UtcNow();
        DateTime UtcEndOfFinancialYear();
        DateTimeOffset UtcNowWithOffset();
    }
}
