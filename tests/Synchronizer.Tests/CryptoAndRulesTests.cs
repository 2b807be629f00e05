using System;
using Xunit;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    // CryptoService.SynchronizerKeySource is static: not at the same time as tests that build the program's wiring.
    [Collection("in-process program")]
    public class CryptoAndRulesTests
    {
        private readonly CryptoService crypto = new CryptoService();

        private string NewSynchronizerKey()
        {
            // As ApplicationSettingsService creates SYNCHRONIZER.CRYPTOKEY when it is missing.
            return crypto.GenerateKey(Guid.NewGuid().ToString(), 16);
        }

        [Fact]
        public void Stored_password_round_trips_for_its_profile()
        {
            var key = NewSynchronizerKey();
            CryptoService.SynchronizerKeySource = () => key;
            var profileGuid = Guid.NewGuid();

            var ciphered = new CryptoService().EncodeSynchronizerPassword("p@ss wörd", profileGuid);

            Assert.DoesNotContain("p@ss", ciphered);
            Assert.Equal("p@ss wörd", new CryptoService().DecodeSynchronizerPassword(ciphered, profileGuid));
        }

        [Fact]
        public void Stored_password_fails_under_another_profile_or_synchronizer_key()
        {
            var key = NewSynchronizerKey();
            CryptoService.SynchronizerKeySource = () => key;
            var profileGuid = Guid.NewGuid();
            var ciphered = crypto.EncodeSynchronizerPassword("secret", profileGuid);

            Assert.Throws<PasswordDecodeException>(() => crypto.DecodeSynchronizerPassword(ciphered, Guid.NewGuid()));

            var otherKey = NewSynchronizerKey();
            CryptoService.SynchronizerKeySource = () => otherKey;
            Assert.Throws<PasswordDecodeException>(() => crypto.DecodeSynchronizerPassword(ciphered, profileGuid));
        }

        [Fact]
        public void Checkins_request_decodes_with_key_derived_again_from_the_same_password()
        {
            var encoded = crypto.Encode(crypto.GenerateKey("plugin password", 16), "ABC-1,ABC-2");

            Assert.Equal("ABC-1,ABC-2", new CryptoService().Decode(new CryptoService().GenerateKey("plugin password", 16), encoded));
            Assert.NotEqual(crypto.GenerateKey("plugin password", 16), crypto.GenerateKey("other password", 16));
        }
    }
}
