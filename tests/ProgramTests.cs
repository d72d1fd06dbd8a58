/*
 * Uses reflection to check that every static non-public string property of Locale is non-empty and
 * sits under its own name in Program.strings. It also checks that the table holds exactly those
 * ten entries and no more.
 */
using System.Reflection;
using LanleTro.languages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleTro.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StringsHoldEachLocaleString()
        {
            PropertyInfo[] properties = typeof(Locale).GetProperties(BindingFlags.Static | BindingFlags.NonPublic);
            int strings = 0;
            foreach (PropertyInfo property in properties)
            {
                if (property.PropertyType == typeof(string))
                {
                    string value = (string)property.GetValue(null);
                    Assert.False(string.IsNullOrEmpty(value), property.Name);
                    Assert.Equal(value, Program.strings[property.Name]);
                    strings++;
                }
            }
            // Ten is the current count of locale strings, so adding or removing one means changing
            // this number.
            Assert.Equal(10, strings);
            Assert.Equal(strings, Program.strings.Count);
        }
    }
}
