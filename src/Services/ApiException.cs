namespace VoxelLauncher.Services;

/// <summary>
/// A refusal of the Voxel 2 service, with its message, or a service that could not be reached.
/// </summary>
public sealed class ApiException(string message, Exception? innerException = null)
    : Exception(message, innerException);
