/*
 * Bit flags for transfer categories; All (127) equals every listed flag combined.
 */
using System;

namespace PelvaLix.Tools;

[Flags]
internal enum TransferKind
{
    None = 0,
    TextTypes = 1,
    Filters = 2,
    ViewTemplates = 4,
    Schedules = 8,
    Drafting = 16,
    Legends = 32,
    Sheets = 64,
    All = 127
}
