namespace RenteVo.Modules
{
    /// <summary>
    /// Настройки формы «Модули» (сериализуется только блок Forms).
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Held as an untyped object, so whatever shape the Forms block has is kept as it stands.
        /// </summary>
        public object Forms { get; set; }
    }
}
