/*
 * Why a file fails a check: absent, wrong size, wrong hash, unreadable.
 */
namespace VelvaLin.Updater.Models;

public enum MismatchReason
{
    Missing = 0,
    SizeMismatch = 1,
    HashMismatch = 2,
    Unreadable = 3
}
