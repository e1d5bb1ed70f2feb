/*
 * Stores scanned walkable surfaces in grid columns, keyed by horizontal cell and vertical band,
 * alongside named traversal links. It answers nearest-surface and neighbor queries filtered by an
 * agent profile and by how recently each column was scanned. Replace and eviction keep three
 * indexes in step: columns by key, surfaces by node key, and surfaces per horizontal cell across
 * all bands. Content changes increment Revision so holders of derived data can detect a changed
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SLTCore.Core;

public sealed class WorldMap
{
    public float CellSize{get;}
    public float BandHeight{get;}
    /// <summary>
    /// Goes up on content changes only; a Replace with equivalent surfaces or an Evict that removes
    /// nothing leaves it unchanged.
    /// </summary>
    public long Revision{get;private set;}
    public int NodeCount=>_nodes.Count;
    public int ColumnCount=>_columns.Count;
    public Dictionary<string,TraversalLink> Links{get;}=new(StringComparer.Ordinal);
    readonly Dictionary<ColumnKey,Column> _columns=new();
    readonly Dictionary<NodeKey,Surface> _nodes=new();
    /// <summary>
    /// Holds surfaces from every band sharing an (X,Z) cell, so spatial queries scan cells without
    /// knowing the band.
    /// </summary>
    readonly Dictionary<(int,int),List<Surface>> _horizontal=new();

    public WorldMap(float cellSize=.5f,float bandHeight=6)
    {
        // NaN slips past the range comparisons but is rejected by the IsFinite checks.
        if(cellSize<.2f||cellSize>2||bandHeight<2||!float.IsFinite(cellSize)||!float.IsFinite(bandHeight))throw new ArgumentOutOfRangeException(nameof(cellSize));
        CellSize=cellSize;BandHeight=bandHeight;
    }
    /// <summary>
    /// With cell size 0.5 and band height 6, point (1.3, 7, -0.2) gives X=floor(2.6)=2,
    /// Z=floor(-0.4)=-1 and Band=floor(1.17)=1; negative coordinates floor away from zero.
    /// </summary>
    public ColumnKey ColumnAt(V3 p)=>new((int)MathF.Floor(p.X/CellSize),(int)MathF.Floor(p.Z/CellSize),(int)MathF.Floor(p.Y/BandHeight));
    /// <summary>
    /// Height is rounded to 0.04 steps, so y=1.01 gives 25.25, which rounds to 25; surfaces in one
    /// cell within about 0.02 of each other share a key.
    /// </summary>
    public NodeKey KeyAt(V3 p)=>new((int)MathF.Floor(p.X/CellSize),(int)MathF.Round(p.Y/.04f),(int)MathF.Floor(p.Z/CellSize));
    /// <summary>
    /// Y is the bottom of the band, not its middle.
    /// </summary>
    public V3 ColumnCenter(ColumnKey c)=>new((c.X+.5f)*CellSize,c.Band*BandHeight,(c.Z+.5f)*CellSize);
    public bool TryGet(NodeKey key,out Surface node)=>_nodes.TryGetValue(key,out node!);
    /// <summary>
    /// An unknown column yields negative infinity, so IsFresh fails for it unless maxAge is
    /// infinite.
    /// </summary>
    public double LastScanned(ColumnKey key)=>_columns.TryGetValue(key,out var c)?c.ObservedAt:double.NegativeInfinity;

    public void Replace(ColumnKey key,List<Surface> nodes,double observedAt)
    {
        if(!double.IsFinite(observedAt))throw new ArgumentOutOfRangeException(nameof(observedAt));
        // Allows up to 24 surfaces, each of whose key and column must both match what its feet
        // position computes.
        if(nodes.Count>24||nodes.Any(n=>!n.Feet.IsFinite||n.Headroom<0||!float.IsFinite(n.Headroom)||n.Key!=KeyAt(n.Feet)||ColumnAt(n.Feet)!=key))throw new ArgumentException("Invalid column surfaces");
        // Duplicate keys keep the first surface, and a key that another band's column already
        // holds stays with that column; sorting by feet height makes the pairwise comparison with
        // the stored column order-independent.
        nodes=nodes.GroupBy(n=>n.Key).Select(g=>g.First()).Where(n=>!_nodes.TryGetValue(n.Key,out var held)||ColumnAt(held.Feet)==key).OrderBy(n=>n.Feet.Y).ToList();
        // Same count and pairwise equivalent surfaces only refresh the timestamp, avoiding a
        // Revision bump.
        if(_columns.TryGetValue(key,out var old)&&old.Nodes.Count==nodes.Count&&old.Nodes.Zip(nodes).All(pair=>pair.First.Equivalent(pair.Second)))
        {old.ObservedAt=observedAt;return;}
        // Old surfaces leave the node and cell indexes before the new set is added, so none
        // linger.
        if(old!=null)RemoveNodes(key,old.Nodes);
        _columns[key]=new Column{Nodes=nodes,ObservedAt=observedAt};
        if(!_horizontal.TryGetValue((key.X,key.Z),out var list))_horizontal[(key.X,key.Z)]=list=new();
        foreach(var n in nodes){_nodes[n.Key]=n;list.Add(n);}
        Revision++;
    }
    void RemoveNodes(ColumnKey key,List<Surface> nodes)
    {
        foreach(var n in nodes)_nodes.Remove(n.Key);
        if(_horizontal.TryGetValue((key.X,key.Z),out var list))
        {
            // The cell list is shared across bands, so only entries whose keys belong to this
            // column are dropped.
            list.RemoveAll(n=>nodes.Exists(old=>old.Key==n.Key));
            if(list.Count==0)_horizontal.Remove((key.X,key.Z));
        }
    }
    public bool IsFresh(Surface node,double now,double maxAge)=>now-LastScanned(ColumnAt(node.Feet))<=maxAge;
    public Surface? Nearest(V3 point,AgentProfile profile,double now,double maxAge,float horizontal=.9f,float vertical=.8f)
    {
        // Horizontal reach 0.9 with cell size 0.5 gives radius ceil(1.8)=2, so a 5x5 block of
        // cells is scanned before the exact distance checks.
        Surface? best=null;float bestDistance=float.MaxValue;var center=ColumnAt(point);int radius=(int)MathF.Ceiling(horizontal/CellSize);
        for(int x=center.X-radius;x<=center.X+radius;x++)for(int z=center.Z-radius;z<=center.Z+radius;z++)
        if(_horizontal.TryGetValue((x,z),out var list))foreach(var n in list)
        {V3 d=n.Feet-point;if(d.HorizontalLength>horizontal||MathF.Abs(d.Y)>vertical||!n.Fits(profile)||!IsFresh(n,now,maxAge))continue;float dist=d.Length;if(dist<bestDistance){best=n;bestDistance=dist;}}
        return best;
    }
    public List<Surface> Neighbors(Surface node,AgentProfile profile,double now,double maxAge)
    {
        var result=new List<Surface>(12);
        // Only the eight surrounding cells are checked, so surfaces in the node's own cell are
        // never returned.
        for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)if(dx!=0||dz!=0)
        if(_horizontal.TryGetValue((node.Key.X+dx,node.Key.Z+dz),out var list))foreach(var n in list)
        {float rise=n.Feet.Y-node.Feet.Y;float run=(n.Feet-node.Feet).HorizontalLength;float slopeRise=MathF.Tan(profile.MaxSlopeDegrees*MathF.PI/180)*run;
        if(rise>MathF.Max(profile.StepHeight,slopeRise)+.03f||rise<-MathF.Max(profile.MaxDrop,slopeRise)-.03f||!n.Fits(profile)||!IsFresh(n,now,maxAge))continue;result.Add(n);}
        return result;
    }
    /// <summary>
    /// At 512 links a new id throws, but an existing id can still be overwritten.
    /// </summary>
    public void AddLink(TraversalLink link){if(Links.Count>=512&&!Links.ContainsKey(link.Id))throw new InvalidOperationException("Traversal link limit reached");Links[link.Id]=link;Revision++;}
    public bool RemoveLink(string id){bool removed=Links.Remove(id);if(removed)Revision++;return removed;}
    public int Evict(double now,double maxAge,IReadOnlyList<V3> foci,float radius,int hardColumnLimit)
    {
        var remove=new List<ColumnKey>();
        foreach(var pair in _columns)
        {
            var c=ColumnCenter(pair.Key);
            // A column is kept if any focus lies within radius horizontally and within two band
            // heights vertically; an empty foci list removes every column.
            bool relevant=foci.Any(f=>(new V3(c.X,f.Y,c.Z)-f).Length<=radius&&MathF.Abs(c.Y-f.Y)<=BandHeight*2);
            if(!relevant||now-pair.Value.ObservedAt>maxAge)remove.Add(pair.Key);
        }
        foreach(var key in remove){RemoveNodes(key,_columns[key].Nodes);_columns.Remove(key);}
        // After the first pass, the oldest columns by ObservedAt are trimmed to the hard limit;
        // keys are copied to an array before the dictionary is modified.
        if(_columns.Count>hardColumnLimit)foreach(var key in _columns.OrderBy(p=>p.Value.ObservedAt).Take(_columns.Count-hardColumnLimit).Select(p=>p.Key).ToArray()){RemoveNodes(key,_columns[key].Nodes);_columns.Remove(key);remove.Add(key);}
        if(remove.Count>0)Revision++;
        return remove.Count;
    }
    public void Clear(){_columns.Clear();_nodes.Clear();_horizontal.Clear();Links.Clear();Revision++;}
    sealed class Column{public List<Surface> Nodes=new();public double ObservedAt;}
}
/// <summary>
/// Aliases share the underlying values, so for example Local, Unavailable and SinglePlayer compare
/// equal.
/// </summary>
public enum AuthorityMode:byte{SinglePlayer,Host,Client,Unknown,Local=SinglePlayer,Unavailable=SinglePlayer,Authority=Host,NetworkClient=Client,DegradedLocal=Unknown,MalformedState=Unknown}
public enum MoveKind:byte{Walk,Crouch,Step,Drop,Jump,Climb,Break,Custom,Vault,Traverse}
public enum ObstacleKind:byte{Solid,Movable,BreakableCandidate,ConfirmedBreakable,Door,Glass,Dynamic=Movable,Destructible=ConfirmedBreakable}
public enum OpeningKind:byte{Wall,Floor,Ceiling,Seal=Wall}
public enum LinkState:byte{Blocked,Clear,Deferred,Connected=Clear,Unknown=Deferred}
public enum PathStatus:byte{Complete,Partial,NoPath,AwaitingMap,InvalidRequest,Cancelled,TimedOut,MapChanged,TooComplex,AuthorityUnavailable,Busy,TooLong,TargetUnavailable,Success=Complete,InvalidInput=InvalidRequest,NotAuthoritative=AuthorityUnavailable,AgentLimit=Busy}
public enum PacketKind:byte{SessionRequest=1,Session,Route,Invalidate,ClientHello=SessionRequest,Request=SessionRequest,AuthorityHello=Session,PathResult=Route,MapInvalidate=Invalidate}
/// <summary>
/// Implementations report whether an agent with the given profile can move between two points.
/// </summary>
public interface IWorldQuery{LinkCheck CheckTraversal(V3 from,V3 to,AgentProfile profile);}
