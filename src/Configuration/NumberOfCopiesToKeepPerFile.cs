/*
 * ConfigInjector integer setting that fails validation when negative; zero is accepted.
 */
using System.Collections.Generic;
using ConfigInjector;

namespace CalroLia.Configuration
{
    public class NumberOfCopiesToKeepPerFile : ConfigurationSetting<int>
    {
        protected override IEnumerable<string> ValidationErrors(int value)
        {
            if (value < 0)
                yield return "Number of copies to keep per file cannot be negative.";
        }
    }
}
