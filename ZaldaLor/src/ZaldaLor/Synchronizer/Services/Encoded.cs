namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Ciphertext with the IV it was made with, both Base64; the pair is what the plugin sends
    /// and receives as "ciphertext" and "iv".
    /// </summary>
    public class Encoded
    {
        public string Ciphertext { get; set; }
        public string Iv { get; set; }
    }
}
