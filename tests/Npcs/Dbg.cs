using Host;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ZALVIFEN;
[Collection("UnityPlayerLoop")]
public class Dbg
{
    private readonly ITestOutputHelper _o; public Dbg(ITestOutputHelper o){_o=o;}
    [Fact]
    public void D()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject npc = NpcTest.SpawnFacingPawn(world, System.Environment.GetEnvironmentVariable("NPC") ?? "Gargoyle", 5f);
        var m = NpcTest.Machine(npc);
        string last = "";
        int n = int.Parse(System.Environment.GetEnvironmentVariable("FRAMES") ?? "1500");
        for (int i=0;i<n;i++){ world.Frames(1); var s = m.CurrentState?.GetType().Name; if(s!=last){ last=s; _o.WriteLine(i+" "+s+" npc "+npc.transform.position+" pawn "+world.Pawn.transform.position+" hits "+hits);} if(i%int.Parse(System.Environment.GetEnvironmentVariable("EVERY") ?? "250")==0) _o.WriteLine(i+" .. npc "+npc.transform.position+" pawn "+world.Pawn.transform.position+" hits "+hits + " target " + npc.GetComponent<NpcBehaviour>().CurrentTarget + " drag " + world.Pawn.Rigidbody.linearDamping + " vel " + world.Pawn.Rigidbody.linearVelocity + " bomb " + (Object.FindFirstObjectByType<TimedBomb>() is TimedBomb b ? b.transform.position + " t " + b.NetworkexplodeTimer + " en " + b.enabled : "-")); }
        foreach (var l in world.Player.Log) if (l.Contains("Exception") || l.Contains("Error") || l.Contains(npc.name.Replace("(Clone)",""))|| l.Contains("[G")) _o.WriteLine("LOG " + l);
    }
}
