/*
 * Saves a username and API key, then checks two things: state.json does not hold the key in plain
 * text, though its api_key value is non-empty, and a fresh load returns both values.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalnenia.Tests
{
    public class StateContainerTests
    {
        [Fact]
        public void SavedStateHoldsTheApiKeyObfuscatedAndLoadsItBack()
        {
            TestState.Reset();
            StateContainer.Instance.Username = "demo@example.com";
            StateContainer.Instance.ApiKey = "demo-password";
            StateContainer.Instance.Save();

            string json = File.ReadAllText(TestState.StateFile());
            Assert.DoesNotContain("demo-password", json);
            Assert.False(string.IsNullOrEmpty((string)JObject.Parse(json)["api_key"]));

            // Clearing the cached instance makes the next Instance access read state.json again.
            TestState.Forget();
            Assert.Equal("demo-password", StateContainer.Instance.ApiKey);
            Assert.Equal("demo@example.com", StateContainer.Instance.Username);
        }
    }
}
