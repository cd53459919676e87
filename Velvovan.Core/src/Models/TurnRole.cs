/*
 * Role of a conversation turn: user, assistant or system.
 */
namespace Velvovan.Core.Models;

public enum TurnRole
{
    User,
    Assistant,
    System
}
