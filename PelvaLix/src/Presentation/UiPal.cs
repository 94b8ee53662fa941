namespace PelvaLix.Presentation
{
    /// <summary>Цвета интерфейса строками «#RRGGBB» (те же, что PrivavexForm.Ink и Gray2).</summary>
    internal static class UiPal
    {
        public const string Ink = "#1D1D1F";
        public const string Mute = "#86868B";
    }
}
