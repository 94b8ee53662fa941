/*
 * Bit flags selecting purge categories; values combine with bitwise OR.
 */
using System;

namespace PelvaLix.Tools;

[Flags]
internal enum PurgeKind
{
    None = 0,
    Unused = 1,
    RoomsNotPlaced = 2,
    ViewTemplates = 4,
    Filters = 8,
    CadImports = 16
}
