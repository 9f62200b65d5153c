/*
 * Holds a route's legs, each with its points, inclusion flag, kind, length and cost, and sums the
 * leg lengths.
 */
using System.Collections.Generic;
using System.Linq;
using PathRangerInstaller;

namespace App.Images
{
public sealed class RouteLeg { public List<LatLon2> Vertices = new List<LatLon2>(); public bool IsIncluded; public PathRangerInstaller.Field.SegKind Kind; public double Length; public double Cost; }
public sealed class RouteSummary
{
   public List<RouteLeg> Legs = new List<RouteLeg>(); public bool IsRoundTrip, IsOneWay; 
    /// <summary>
    /// Both sums return 0 when there are no legs; IncludedLength counts only legs with IsIncluded
    /// set.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName] public double TotalLength(){ return Legs.Sum(s => s.Length); } [System.Runtime.CompilerServices.SpecialName] public double IncludedLength() { return Legs.Where(s => s.IsIncluded).Sum(s => s.Length); }
}
}
