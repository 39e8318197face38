/*
 * Holds a reply as an immutable pair of status and body.
 */
namespace LanmeRia.Core;

/// <summary>
/// Two replies are equal when both fields match.
/// </summary>
public readonly record struct CommandReply(int Status, string Body);
