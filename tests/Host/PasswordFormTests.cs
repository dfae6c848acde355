using System;
using GarvoNia.nVision;
using Xunit;

namespace PeldeLia.Tests.Host
{
    /// <summary>
    /// Update Gauge on an nVision whose PROPKEY_ADMIN_PASSWORD is not 0 writes only when
    /// PasswordForm.Password equals that value. The configuration plug-in stores the password as the
    /// four digit character codes, first digit in the high byte; the form must pack the typed code the
    /// same way, and must never yield a value for anything but four digits.
    /// </summary>
    public class PasswordFormTests
    {
        [Theory]
        [InlineData("1234", 0x31323334u)]
        [InlineData("0000", 0x30303030u)]
        public void FourDigitCodeIsPackedLikeTheStoredPassword(string code, uint stored)
        {
            Assert.Equal(stored, PasswordForm.ConvertToPassword(code));
        }

        [Theory]
        [InlineData("123")]
        [InlineData("12345")]
        [InlineData("12a4")]
        public void AnythingButFourDigitsIsRefused(string code)
        {
            Assert.Throws<FormatException>(() => PasswordForm.ConvertToPassword(code));
        }
    }
}
