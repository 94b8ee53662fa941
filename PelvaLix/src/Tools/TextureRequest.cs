namespace PelvaLix.Tools
{
    /// <summary>Запрос на присвоение изображения материалам Revit: либо файл на диске,
    /// либо снятие текстуры.</summary>
    public class TextureRequest
    {
        public string ImagePath;       // путь к изображению на диске
        public string Name;
        public bool Remove;            // снять текстуру
        /// <summary>
        /// Real-world size of the pattern. Defaults to 1000 mm when not set.
        /// </summary>
        public double SizeMm = 1000;   // натуральный размер рисунка, мм
    }
}
