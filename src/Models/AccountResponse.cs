/*
 * Returned by the account calls: the updated account, a message and an optional product.
 */
namespace VoxelLauncher.Models;

public sealed record AccountResponse(AccountInfo Account, string Message, string? Product);
