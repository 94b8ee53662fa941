/*
 * Plain data for one texture request: image, size, name, removal flag.
 */
using System.Text.Json;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools;

public class TextureRequest
{
    public string? ImagePath;
    public double SizeMm = 1000;
    public string? Name;
    public bool Remove;
}
