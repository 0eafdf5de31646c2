using Host; using UnityEngine; using Xunit; using Xunit.Abstractions;
[Collection("game")]
public class Dbg { readonly ITestOutputHelper o; public Dbg(ITestOutputHelper o){this.o=o;}
 [Fact] public void D() {
  Character c = Mon.Spawn("Greyling");
  var ai = c.GetComponent<MonsterAI>(); var h = (Humanoid)c;
  for (int i=0;i<10;i++){ Game.Wait(0.3f);
  o.WriteLine($"pos {c.transform.position} pl {World.Player.transform.position} tgt {ai.m_targetCreature} w {h.GetCurrentWeapon()?.m_shared.m_name} r {h.GetCurrentWeapon()?.m_shared.m_aiAttackRange} inatk {c.InAttack()} hp {World.Player.GetHealth()}");}
 }}
