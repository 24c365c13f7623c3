/*
 * Lists the three proxy choices: None, Explicit and Pac.
 */
namespace Zalredex.Core;

public enum ProxyKind { None, Explicit, Pac }
