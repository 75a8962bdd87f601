/*
 * Checks TechnicianAuthService.LoginAsync against a local server started by
 * TestSupport.StartServerAsync, which points the static ClientSettingsService.Current.ServerUrl at
 * it. Each test sets that URL before logging in, so the tests must run one at a time.
 */
using System.Net.Http;
using System.Threading.Tasks;
using RemoteDesk.Core.Auth;
using RemoteDesk.Core.Config;
using Xunit;

namespace RemoteDesk.Tests
{
    public class TechnicianAuthTests
    {
        [Fact]
        public async Task Right_password_signs_the_technician_in()
        {
            // Disposing at the end of the test stops the server, so the next test starts its own.
            await using var server = await TestSupport.StartServerAsync();

            var result = await TechnicianAuthService.LoginAsync("ana", "suporte123", true);

            Assert.True(result.Success);
            Assert.Equal("Ana Souza", result.Tecnico?.Nome);
        }

        [Fact]
        public async Task Wrong_password_is_refused_with_the_server_text()
        {
            await using var server = await TestSupport.StartServerAsync();

            var result = await TechnicianAuthService.LoginAsync("ana", "errada", true);

            Assert.False(result.Success);
            Assert.Null(result.Tecnico);
            // The refusal comes back as a result with this exact message rather than as an
            // exception.
            Assert.Equal("Usuário ou senha incorretos.", result.Error);
        }

        [Fact]
        public async Task Server_that_is_not_there_throws()
        {
            // FreePort releases its port before returning, so nothing listens there and the
            // connection fails.
            ClientSettingsService.Current.ServerUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";

            await Assert.ThrowsAsync<HttpRequestException>(() => TechnicianAuthService.LoginAsync("ana", "suporte123", true));
        }
    }
}
