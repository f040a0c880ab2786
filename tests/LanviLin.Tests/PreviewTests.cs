/*
 * Tests the in-world range previews: the ring an eye button draws around the player, the outlines
 * and fills for stations, wards, heat, plants and comfort, when areas appear for the item in hand,
 * and the hidden build badge. Look finds scene objects by name, inactive ones included. Its Clear
 * removes the test's props and leaves the world, and most tests call it from finally. Ring,
 * Outline, OnCircles and Fill read back the LineRenderers and meshes the preview code builds. Each
 * test advances time with Engine.Step or World.Wait before reading them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanviLin.Tests;

// Objects found by name, inactive ones too; what a test made (Props.Make) is taken away after it.
internal static class Look
{
    /// <summary>
    /// Takes the first match; First throws when no object has that name, which fails the test at
    /// that point.
    /// </summary>
    public static T For<T>(string name) where T : Component => All<T>(name).First();

    /// <summary>
    /// Passing true makes FindObjectsOfType include inactive objects, so a hidden preview can still
    /// be found and checked as inactive.
    /// </summary>
    public static IEnumerable<T> All<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>(true).Where(c => c.gameObject.name == name);

    /// <summary>
    /// Invokes the handler's left-click callback directly with a null argument, so no pointer event
    /// is simulated.
    /// </summary>
    public static void Click(Transform at) => at.GetComponent<UIInputHandler>().m_onLeftClick(null);

    /// <summary>
    /// Props made through Props.Make are removed first, then the player leaves the world.
    /// </summary>
    public static void Clear()
    {
        Props.Clear();
        World.Leave();
    }
}

public class PreviewTests
{
    /// <summary>
    /// Passes only if the ring is active with exactly 96 points, each at the given horizontal
    /// distance from the player and at the given height, to three decimals. The tests expect 2.3
    /// for a player at y 2, and 7.3 over a heightmap of 7.
    /// </summary>
    private static void Ring(float radius, float y)
    {
        LineRenderer ring = Look.For<LineRenderer>("LanviLin_AreaPreview");
        Assert.True(ring.gameObject.activeSelf);
        Assert.Equal(96, ring.positionCount);
        for (int i = 0; i < 96; i++)
        {
            Assert.Equal(radius, Utils.DistanceXZ(ring.GetPosition(i), World.Player.transform.position), 3);
            Assert.Equal(y, ring.GetPosition(i).y, 3);
        }
    }

    private static bool RingShown => Look.For<LineRenderer>("LanviLin_AreaPreview").gameObject.activeSelf;

    /// <summary>
    /// The eye is a child of the setting's row, which is named "r." plus the setting key. One step
    /// lets the preview react to the click.
    /// </summary>
    private static void Eye(string key)
    {
        Look.Click(Look.For<Transform>("r." + key).Find("eye"));
        Engine.Step();
    }

    [Fact]
    public void An_eye_draws_its_range_around_the_player_until_pressed_again_or_timed_out()
    {
        World.Start();
        // The player stands away from the origin and at y 2, so the centre and height checks would
        // catch a ring drawn anywhere else.
        World.Join().transform.position = new Vector3(10f, 2f, -5f);
        ModsView.Show();
        try
        {
            Engine.Step();
            Look.Click(ModsView._i._rows.First(row => row.Info.Metadata.GUID == World.Guid).Root);
            Engine.Step();
            // The Area Preview Distance eye draws a 60 m ring, the setting's value at this point.
            Eye("Area Preview Distance");
            Ring(60f, 2.3f);

            // The value is changed before the eye is pressed, and the ring uses the new 35 m.
            World.Setting<float>("Unlocked Limits", "Max Build Range").Value = 35f;
            Eye("Max Build Range");
            Ring(35f, 2.3f);
            // A second press of the same eye hides the ring.
            Eye("Max Build Range");
            Assert.False(RingShown);

            // With a 5 s timeout, Find Range's 40 m ring is still shown at 4.7 s and gone by 5.1
            // s.
            World.Setting<float>("Previews", "Range Preview Seconds").Value = 5f;
            Eye("Find Range");
            World.Wait(4.7f);
            Ring(40f, 2.3f);
            World.Wait(0.4f);
            Assert.False(RingShown);
            // A setting that is not a range has no eye.
            Assert.Null(Look.For<Transform>("r.Range Preview Seconds").Find("eye"));
        }
        finally
        {
            ModsView.Hide();
            Look.Clear();
        }
    }

    [Fact]
    public void The_ring_follows_the_ground_and_hides_out_of_the_world_or_when_the_host_denies_it()
    {
        World.Start();
        World.Join();
        // A zone system and a heightmap of 7 give the ground a height, and the ring is drawn at
        // 7.3 above it.
        Props.Make<ZoneSystem>("ZoneSystem", Vector3.zero);
        Props.Make<Heightmap>("Heightmap", Vector3.zero).m_height = 7f;
        ConfigEntryBase door = World.Setting<float>("Doors", "Door Open Distance");
        try
        {
            // The page's eye calls this; here it is called directly.
            AreaPreview.Toggle(door);
            Engine.Step();
            Ring(2.2f, 7.3f);
            // Leaving the world hides the ring, and joining again shows it again without another
            // toggle.
            World.Leave();
            Assert.False(RingShown);
            World.Join();
            Ring(2.2f, 7.3f);

            // Turning Previews off through CardsTests.Rules hides the ring even though it is still
            // toggled on.
            CardsTests.Rules(("Previews", false));
            Assert.False(RingShown);
        }
        finally
        {
            // Toggles the ring off only if it is still shown, so the toggle state does not carry
            // into other tests.
            if (AreaPreview.Showing(door)) AreaPreview.Toggle(door);
            Look.Clear();
        }
    }

    private static Transform Root(string kind) => Look.For<Transform>("LanviLin_" + kind);

    /// <summary>
    /// Gathers the points of the kind's active line renderers only, so a kind drawn with its
    /// perimeter off yields an empty list.
    /// </summary>
    private static List<Vector3> Outline(string kind) => Root(kind).GetComponentsInChildren<LineRenderer>(true)
        .Where(line => line.gameObject.activeSelf).SelectMany(line => Enumerable.Range(0, line.positionCount).Select(line.GetPosition)).ToList();

    /// <summary>Every point of the kind's outline lies on one of the circles, and each circle has points.</summary>
    private static void OnCircles(string kind, params (Vector3 At, float Radius)[] circles)
    {
        Assert.True(Root(kind).gameObject.activeSelf);
        List<Vector3> points = Outline(kind);
        // The first check allows no point more than 0.6 m off every circle. The second requires
        // every circle to have at least one point within that distance.
        Assert.All(points, point => Assert.Contains(circles, c => Mathf.Abs(Utils.DistanceXZ(point, c.At) - c.Radius) < 0.6f));
        Assert.All(circles, c => Assert.Contains(points, point => Mathf.Abs(Utils.DistanceXZ(point, c.At) - c.Radius) < 0.6f));
    }

    /// <summary>
    /// The tests read the fill opacity from the alpha of this mesh's vertex colours.
    /// </summary>
    private static Mesh Fill(string kind) => Root(kind).Find("fill").GetComponent<MeshFilter>().sharedMesh;

    /// <summary>
    /// Every area root the hidden checks walk through; ExtensionRanges and PlantSpacing are among
    /// them.
    /// </summary>
    private static readonly string[] Kinds = { "BuildAreas", "WardAreas", "SafeAreas", "WarmthAreas", "ExtensionRanges", "PlantSpacing", "ComfortLevels" };

    [Fact]
    public void Each_kind_of_area_is_drawn_with_its_settings_and_hidden_when_off()
    {
        World.Start();
        World.Join();
        // Always draws areas whatever is in hand. The build fill is set to 40 %, and the ward fill
        // is switched on.
        World.Setting<WorldPreviews.Showing>("Previews", "Show Areas").Value = WorldPreviews.Showing.Always;
        World.Setting<int>("Previews: Build Areas", "Fill Opacity (%)").Value = 40;
        World.Setting<bool>("Previews: Ward Areas", "Draw Fill").Value = true;
        try
        {
            Props.Make<CraftingStation>("Workbench", new Vector3(10f, 0f, 0f)).m_rangeBuild = 20f;
            Props.Make<PrivateArea>("Ward", new Vector3(-15f, 0f, 5f)).m_radius = 8f;
            Props.Make<PrivateArea>("FarWard", new Vector3(200f, 0f, 0f)).m_radius = 8f;
            SphereCollider fire = Props.Make<SphereCollider>("Fire", new Vector3(0f, 0f, -12f));
            fire.radius = 3f;
            fire.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            // The bed's own comfort is 3, yet every active comfort label is expected to read 5.
            Props.Make<Piece>("Bed", new Vector3(3f, 0f, 3f)).m_comfort = 3;
            World.Wait(0.3f);
            OnCircles("BuildAreas", (new Vector3(10f, 0f, 0f), 20f));
            // Wards are drawn 0.7 m inside their circles; the far one is out of reach.
            OnCircles("WardAreas", (new Vector3(-15f, 0f, 5f), 7.3f));
            OnCircles("WarmthAreas", (new Vector3(0f, 0f, -12f), 3f));
            // 40 % becomes alpha 0.4. The ward fill's opacity is left unchanged and reads 0.1.
            Assert.Equal(0.4f, Fill("BuildAreas").colors[0].a, 3);
            Assert.Equal(0.1f, Fill("WardAreas").colors[0].a, 3);
            // No safe-area source was made, so that root stays hidden while comfort levels show.
            Assert.False(Root("SafeAreas").gameObject.activeSelf);
            Assert.True(Root("ComfortLevels").gameObject.activeSelf);
            List<TextMeshPro> labels = Look.All<TextMeshPro>("LanviLin_ComfortLabel").Where(label => label.gameObject.activeSelf).ToList();
            Assert.NotEmpty(labels);
            Assert.All(labels, label => Assert.Equal("5", label.text));

            // With the perimeter off, the root stays active and only the fill remains: Outline is
            // empty while the mesh still has vertices.
            World.Setting<bool>("Previews: Build Areas", "Draw Perimeter").Value = false;
            World.Wait(0.3f);
            Assert.True(Root("BuildAreas").gameObject.activeSelf);
            Assert.Empty(Outline("BuildAreas"));
            Assert.True(Fill("BuildAreas").vertexCount > 0);

            // Off hides every kind and every comfort label within a single step.
            World.Setting<WorldPreviews.Showing>("Previews", "Show Areas").Value = WorldPreviews.Showing.Off;
            Engine.Step();
            Assert.All(Kinds, kind => Assert.False(Root(kind).gameObject.activeSelf));
            Assert.DoesNotContain(Look.All<TextMeshPro>("LanviLin_ComfortLabel"), label => label.gameObject.activeSelf);
        }
        finally
        {
            Look.Clear();
        }
    }

    [Fact]
    public void Placing_an_extension_or_a_plant_draws_where_it_may_stand_and_what_it_needs()
    {
        World.Start();
        Player player = World.Join();
        try
        {
            // The ghost extension belongs to the workbench at (4,0,0). Only a 5 m circle around
            // that workbench is drawn, not one around the forge, and build areas stay hidden while
            // placing.
            CraftingStation bench = Props.Make<CraftingStation>("Workbench", new Vector3(4f, 0f, 0f));
            bench.m_name = "$piece_workbench";
            Props.Make<CraftingStation>("Forge", new Vector3(-6f, 0f, 0f)).m_name = "$piece_forge";
            StationExtension extension = Props.Make<StationExtension>("Ghost", new Vector3(6f, 0f, 1f));
            extension.m_craftingStation = bench;
            player.m_placementGhost = extension.gameObject;
            World.Wait(0.3f);
            OnCircles("ExtensionRanges", (bench.transform.position, 5f));
            Assert.False(Root("BuildAreas").gameObject.activeSelf);

            // A plant ghost with grow radius 1 and a carrot with 1.5 (with a collider child) give
            // one spacing circle per plant.
            Plant seed = Props.Make<Plant>("PlantGhost", new Vector3(0f, 0f, 10f));
            seed.m_growRadius = 1f;
            Plant carrot = Props.Make<Plant>("Carrot", new Vector3(4f, 0f, 10f));
            carrot.m_growRadius = 1.5f;
            var body = new GameObject("body");
            body.transform.SetParent(carrot.transform, false);
            body.AddComponent<SphereCollider>();
            player.m_placementGhost = seed.gameObject;
            World.Wait(0.3f);
            Assert.False(Root("ExtensionRanges").gameObject.activeSelf);
            OnCircles("PlantSpacing", (seed.transform.position, 1f), (carrot.transform.position, 1.5f));

            // Clearing the placement ghost hides every area kind after one step.
            player.m_placementGhost = null;
            Engine.Step();
            Assert.All(Kinds, kind => Assert.False(Root(kind).gameObject.activeSelf));
        }
        finally
        {
            Look.Clear();
        }
    }

    /// <summary>
    /// With_Hammer draws build areas only while the tool named Hammer is equipped, not a Hoe or
    /// empty hands. Always draws with nothing in hand, and Off does not draw even with the Hammer.
    /// </summary>
    [Theory]
    [InlineData("With_Hammer", "Hammer", true)]
    [InlineData("With_Hammer", "Hoe", false)]
    [InlineData("With_Hammer", null, false)]
    [InlineData("Always", null, true)]
    [InlineData("Off", "Hammer", false)]
    public void Areas_show_as_the_setting_says_for_what_is_in_hand(string show, string tool, bool drawn)
    {
        World.Start();
        Player player = World.Join();
        World.Setting<WorldPreviews.Showing>("Previews", "Show Areas").Value = Enum.Parse<WorldPreviews.Showing>(show);
        try
        {
            Props.Make<CraftingStation>("Workbench", new Vector3(5f, 0f, 0f));
            if (tool != null)
            {
                // Builds a tool item with a piece table and a drop prefab placed 500 m below the
                // scene, then adds it to the inventory and equips it.
                var item = new ItemDrop.ItemData();
                item.m_shared.m_name = tool;
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                item.m_shared.m_buildPieces = Props.Make<PieceTable>("Pieces", Vector3.zero);
                item.m_dropPrefab = Props.Make(tool, new Vector3(0f, -500f, 0f));
                player.GetInventory().AddItem(item);
                player.EquipItem(item);
            }
            World.Wait(0.3f);
            Assert.Equal(drawn, Root("BuildAreas").gameObject.activeSelf);
        }
        finally
        {
            Look.Clear();
        }
    }

    /// <summary>
    /// With the setting on, the badge is hidden after 4.9 s. It shows one step after the setting is
    /// turned off and hides again one step after it is turned back on.
    /// </summary>
    [Fact]
    public void The_build_badge_is_kept_hidden_while_the_setting_is_on()
    {
        World.Start();
        HudTests.WithHud(_ =>
        {
            World.Wait(4.9f);
            GameObject badge = HudRoot._badge.gameObject;
            Assert.False(badge.activeSelf);
            World.Setting<bool>("Interface", "Hide Preview Watermark").Value = false;
            Engine.Step();
            Assert.True(badge.activeSelf);
            World.Setting<bool>("Interface", "Hide Preview Watermark").Value = true;
            Engine.Step();
            Assert.False(badge.activeSelf);
        });
    }
}
