/*
 * Read-only view of one database's name, state, recovery model, auto-shrink setting, and latest
 * backup and integrity-check times.
 */
using System;

namespace Melretro.SQLelements.Core.Interfaces
{
    interface IDatabase
    {
        string Name { get; }
        int State { get; }
        byte RecoveryModel { get; }
        bool IsAutoShrinkOn { get; }
        
        DateTime LastBackup { get; }
        DateTime LastFullBackup { get; }
        DateTime LastDiffBackup { get; }
        DateTime LastLogBackup { get; }

        DateTime LastDbccCheckdb { get; }
    }
}
