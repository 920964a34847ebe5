/*
 * What kind of machine a node is: the machine the company was set up on, or a counter registered
 * with the central server.
 */
namespace BririVex.Domain.Organization;

public enum NodeKind
{
    Terminal,
    Counter
}
