/*
 * Holds the game ticket returned by ApiClient.CreateGameTicketAsync.
 */
namespace VoxelLauncher.Models;

public sealed record TicketResponse(string Ticket);
