/*
 * Holds a message on its own, and ApiClient also reads refusal bodies with it.
 */
namespace VoxelLauncher.Models;

public sealed record MessageResponse(string Message);
