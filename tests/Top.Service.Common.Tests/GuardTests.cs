/*
 * Checks that the Guard helpers take the parameter name from the lambda and throw only on invalid
 * values.
 */
using System;
using Xunit;

namespace Top.Service.Common.Tests
{
    public class GuardTests
    {
        [Fact]
        public void NotNullAndNotNullOrEmptyNameTheParameter()
        {
            string name = null;
            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => Guard.NotNull(() => name, name)).ParamName);
            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => Guard.NotNullOrEmpty(() => name, name)).ParamName);
            name = "";
            // Assert.Throws matches the exact type, so an empty string must give a plain
            // ArgumentException, not the ArgumentNullException given for null.
            Assert.Equal("name", Assert.Throws<ArgumentException>(() => Guard.NotNullOrEmpty(() => name, name)).ParamName);
            name = "x";
            Guard.NotNull(() => name, name);
            Guard.NotNullOrEmpty(() => name, name);
        }

        [Fact]
        public void IsValidThrowsWithTheMessageOnlyWhenValidationFails()
        {
            int count = -1;
            ArgumentException plain = Assert.Throws<ArgumentException>(() => Guard.IsValid(() => count, count, c => c >= 0, "negative"));
            Assert.Equal("count", plain.ParamName);
            // StartsWith rather than Equal because ArgumentException appends the parameter name to
            // its message.
            Assert.StartsWith("negative", plain.Message);
            // With format arguments the message is formatted, count = -1 and 0 giving "-1 is below
            // 0".
            ArgumentException formatted = Assert.Throws<ArgumentException>(() => Guard.IsValid(() => count, count, c => c >= 0, "{0} is below {1}", count, 0));
            Assert.Equal("count", formatted.ParamName);
            Assert.StartsWith("-1 is below 0", formatted.Message);
            count = 1;
            // Valid values must pass without throwing, with and without format arguments.
            Guard.IsValid(() => count, count, c => c >= 0, "negative");
            Guard.IsValid(() => count, count, c => c >= 0, "{0}", count);
        }
    }
}
