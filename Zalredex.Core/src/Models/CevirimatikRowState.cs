namespace Zalredex.Core.Models;

/// <summary>Subtitle format row's four states.</summary>
public enum CevirimatikRowState { Empty, Machine, Pending, Approved }
