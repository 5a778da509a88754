// The host: what BepInEx and the game do around the plug-in, and no more. Settings come from
// BepInEx/config/top.norrivia.DiyEngi.cfg under the working folder.
using System;
using System.Linq;
using System.Threading;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

const string engi = "RoR2/Base/Engi/EngiBody.prefab";
const string lemurian = "RoR2/Base/Lemurian/LemurianBody.prefab";

Game.LoadContent();
new GameObject("BepInEx_Manager").AddComponent<DiyEngi.DiyEngi>();
Game.FinishLoading();

Console.WriteLine("Options menu:");
foreach (var option in ModSettingsManager.options)
{
    var slider = (option as StepSliderOption)?.config;
    Console.WriteLine($"  [{option.entry.Section}] {option.entry.Key} = {option.entry.BoxedValue}" +
                      (slider == null ? "" : $" (min {slider.min}, max {slider.max}, step {slider.increment})"));
}

Console.WriteLine("Engineer cooldowns:");
var engiSkills = ((GameObject)UnityEngine.AddressableAssets.Addressables.assets[engi]).GetComponent<SkillLocator>();
foreach (var skill in new[] { engiSkills.secondary, engiSkills.utility, engiSkills.special })
foreach (var variant in skill.skillFamily.variants)
    Console.WriteLine($"  {variant.skillDef.skillName}: {variant.skillDef.baseRechargeInterval}s");

// The stage: ground, a wall 12 units ahead, and two enemies at different distances.
Physics.planes.Add((new Vector3(0f, 0f, 0f), Vector3.up));
// The wall faces back toward the spawn, 12 units along z, so aiming straight ahead meets it beyond
// the 4-unit turret spot.
Physics.planes.Add((new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, -1f)));

CharacterBody Stage(params int[] loadout)
{
    // Clears the bodies of the last stage, so searches only find the ones spawned here.
    CharacterBody.instancesList.Clear();
    // Seen from the Engineer at (0, 2, 0), this one is about 20.4 units away, the next about 41.2
    // (sqrt(100 + 1 + 1600)).
    Game.Spawn(lemurian, TeamIndex.Monster, new Vector3(4f, 1f, 20f), new Vector3(0f, 0f, -1f), false);
    Game.Spawn(lemurian, TeamIndex.Monster, new Vector3(-10f, 1f, 40f), new Vector3(0f, 0f, -1f), false);
    return Game.Spawn(engi, TeamIndex.Player, new Vector3(0f, 2f, 0f), new Vector3(0f, 0f, 1f), true, loadout);
}

Console.WriteLine("Turrets, the player's and an AI ally's, aimed at the ground ahead:");
var player = Stage();
// Placement drops the y of the aim, so this tilt only moves the ground ray, not the spot.
player.inputBank.aimDirection = new Vector3(0f, -0.2f, 1f);
var ally = Game.Spawn(engi, TeamIndex.Player, new Vector3(3f, 2f, 0f), new Vector3(0f, -0.2f, 1f), false);
player.GetComponent<SkillLocator>().special.ExecuteIfReady();
ally.GetComponent<SkillLocator>().special.ExecuteIfReady();
Game.Step(1);
foreach (var (master, position, team) in Game.summons)
    Console.WriteLine($"  {master.name} at {position} on team {team}");

Console.WriteLine("Pressed skills, facing the wall: mines, bubble shield, then harpoons with 3 charges:");
player = Stage(0, 0, 0);
player.GetComponent<SkillLocator>().secondary.ExecuteIfReady();
Game.Step(1);
player.GetComponent<SkillLocator>().utility.ExecuteIfReady();
Game.Step(1);
player = Stage(0, 0, 1);
// Sets three charges by hand so the harpoons have full stock at once.
player.GetComponent<SkillLocator>().utility.stock = 3;
player.GetComponent<SkillLocator>().utility.ExecuteIfReady();
Game.Step(1);
foreach (var (name, position) in Game.projectiles)
    Console.WriteLine($"  projectile {name} at {position}");
foreach (var (position, target, damage, _) in Game.missiles)
    Console.WriteLine($"  missile from {position} at {target?.name ?? "no target"}, damage {damage}");

Console.WriteLine("Two seconds of play, mines and bubble shield in the loadout:");
// Emptied so the counts below hold only what the loop fires.
Game.projectiles.Clear();
Game.missiles.Clear();
player = Stage(0, 0, 0);
var skills = player.GetComponent<SkillLocator>();
var stateMachine = player.GetComponent<EntityStateMachine>();
var lastState = stateMachine.state;
// 100 steps make two seconds only when fixedDeltaTime is 0.02.
for (var frame = 1; frame <= 100; frame++)
{
    Game.Step(1);
    // Reports only changes into a state that a skill slot started.
    if (stateMachine.state != lastState && stateMachine.state.activatorSkillSlot != null)
        Console.WriteLine($"  frame {frame}: executes {stateMachine.state.activatorSkillSlot.skillDef.skillName}");
    lastState = stateMachine.state;
    Thread.Sleep((int)(Game.fixedDeltaTime * 1000));
}

Console.WriteLine($"  slots: {string.Join(", ", new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(skill => skill.skillDef.skillName))}");
Console.WriteLine($"  {Game.projectiles.Count} projectiles, {Game.missiles.Count} missiles");
