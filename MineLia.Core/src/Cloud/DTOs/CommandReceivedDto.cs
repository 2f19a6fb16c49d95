/*
 * Immutable record for a received command: its id, type and payload kept as raw JSON text.
 */
namespace MineLia.Cloud.DTOs;

public record CommandReceivedDto(string CommandId, string CommandType, string PayloadJson);
