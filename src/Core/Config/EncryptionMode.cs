/*
 * Names the encryption modes a client can select in its settings.
 */
namespace RemoteDesk.Core.Config
{
    public enum EncryptionMode
    {
        BankingAes256,
        RustDeskChaCha20,
        TurboLan
    }
}
