/*
 * Registers a secret under a scope and checks that Redact masks it in that scope and in unscoped
 * text but not in another scope. A released scope keeps masking until 256 later releases push it
 * out.
 */
using System;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class LogRedactorTests
    {
        [Fact]
        public void ScopeSecretsMaskTheirScopeAndAreReleasedWithIt()
        {
            string id = Guid.NewGuid().ToString("N"), scope = "s-" + id, text = "token key-" + id;
            LogRedactor.AddSecret(scope, "key-" + id);
            Assert.Equal("token ***", LogRedactor.Redact(text, scope));
            Assert.Equal(text, LogRedactor.Redact(text, "other-" + id));
            Assert.Equal("token ***", LogRedactor.Redact(text));

            // A released scope stays masked in a window of the last 256 released scopes.
            LogRedactor.ReleaseScope(scope);
            Assert.Equal("token ***", LogRedactor.Redact(text, scope));
            for (int i = 0; i < 256; i++)
            {
                LogRedactor.AddSecret(scope + i, "filler-" + id + i);
                LogRedactor.ReleaseScope(scope + i);
            }
            // After 256 newer releases, the first scope's secret passes unmasked.
            Assert.Equal(text, LogRedactor.Redact(text));
        }
    }
}
