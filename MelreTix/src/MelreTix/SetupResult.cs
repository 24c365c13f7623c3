namespace MelreTix
{
    /// <summary>Kurulumun sonucu: başarılı ya da kullanıcıya gösterilecek Türkçe açıklamayla başarısız.</summary>
    internal sealed class SetupResult
    {
        private SetupResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        /// <summary>
        /// One shared instance is used for success. Its Message is null; only failures carry text.
        /// </summary>
        public static SetupResult Ok { get; } = new SetupResult(true, null);

        public bool Success { get; }

        public string Message { get; }

        public static SetupResult Fail(string message) => new SetupResult(false, message);
    }
}
