using System;
using BrivoTec;
using Xunit;

namespace Backend.Tests
{
    // No valid serial is made here: the check letters of these serials are 'Z', which no serial of lead 'P' holds
    public class SerialNumberTests
    {
        private const string WrongLength = "Invalid Serial Number (Wrong Length)";
        private const string BadFormat = "Invalid Serial Number (Bad Format)";

        [Fact]
        public void GetLicenseRefusesAWrongSecret()
        {
            // Assert.Throws needs the exact type, so this fails if a subclass of Exception is
            // thrown.
            var error = Assert.Throws<Exception>(() => new SerialNumber().GetLicense(new DateTime(2030, 1, 1), "C", "not the secret"));
            Assert.Equal("Unauthorized method call", error.Message);
        }

        /// <summary>
        /// A serial of 18 characters, or a hyphen in place of the first underscore, gives
        /// WrongLength.
        /// </summary>
        [Theory]
        [InlineData("CPZ2_6ZZ1_ZZ2Z_1Z5", "C", WrongLength)]
        [InlineData("CPZ2-6ZZ1_ZZ2Z_1Z5Z", "C", WrongLength)]
        [InlineData("CPZ2_6ZZ1_ZZ2Z_1Z5Z", "X", "Invalid Product Code")]
        [InlineData("RP2Z_Z61Z_Z2ZZ_1ZZ5", "C", "Invalid License (Unmatched Product Code)")]
        [InlineData("CPZX_6ZZ1_ZZ2Z_1Z5Z", "C", BadFormat)]
        [InlineData("CPZ2_6ZZ1_ZZ3Z_1Z5Z", "C", BadFormat)]
        [InlineData("CPZ2_6ZZ1_ZZ2Z_3Z2Z", "C", BadFormat)]
        [InlineData("CAZ2_6ZZ1_ZZ2Z_1Z5Z", "C", BadFormat)]
        [InlineData("CPZ2_6ZZ1_ZZ2Z_1Z5Z", "C", BadFormat)]
        [InlineData("RP2Z_Z61Z_ZXZZ_1ZZ5", "R", BadFormat)]
        [InlineData("RP2Z_Z60Z_Z0ZZ_1ZZ5", "R", BadFormat)]
        [InlineData("RP2Z_Z61Z_Z2ZZ_0ZZ0", "R", BadFormat)]
        [InlineData("RP2Z_Z61Z_Z2ZZ_1ZZ5", "r", BadFormat)]
        public void GetExpirationDateRefusesASerialThatIsNotValid(string serial, string product, string message)
        {
            var error = Assert.Throws<Exception>(() => new SerialNumber().GetExpirationDate(serial, product));
            Assert.Equal(message, error.Message);
        }
    }
}
