/*
 * A value snapshot of patch progress, counted in bytes and files.
 */
namespace GallaVan.Models;

public readonly record struct PatchProgress(
    PatchPhase Phase,
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond);
