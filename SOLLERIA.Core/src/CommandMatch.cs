/*
 * Lists the ways a command can match text: whole, at the start, or anywhere.
 */
namespace SOLLERIA.Core;

public enum CommandMatch
{
    Exact = 0,
    Prefix = 1,
    Contains = 2,
}
