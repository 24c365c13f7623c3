namespace Zalredex.Core.Models;

/// <summary>The four states of a <see cref="CevirimatikRow"/>.</summary>
public enum CevirimatikRowState { Empty, Machine, Pending, Approved }
