using UnityEngine;
using System.Collections.Generic;
using SelvoVio;

namespace SelvoVio {

/// <summary>
/// The kitchen's static room: walls, floor, ceiling, the window with its sill and curtains, the
/// worktop, the candle holder, the clock face and the ceiling lamp's shade. Room coordinates as
/// in Kitchen.cs: floor at y 0, window toward +Z.
/// </summary>
public partial class Kitchen {

    // Inner faces of the room: side walls at x ±RoomX, back wall at BackZ, window wall at
    // WindowZ, ceiling at CeilY. Walls are WallT thick.
    const float RoomX = 2.2f, BackZ = -1.6f, WindowZ = 2.32f, CeilY = 2.6f, WallT = 0.1f;
    // The window opening runs from the sill top up to WinTop, between x ±WinX.
    const float WinX = 1f, WinTop = 2.3f;

    void BuildRoom() {
        var b = new MeshBatch();
        Color32 wall = C(124, 110, 92), floor = C(78, 56, 40), ceil = C(150, 144, 132);
        float midZ = (BackZ + WindowZ) * 0.5f, spanZ = WindowZ - BackZ + 2f * WallT;
        float outX = RoomX + WallT, wallY = CeilY * 0.5f, wallZ = WindowZ + WallT * 0.5f;
        // Floor and ceiling slabs, and the side and back walls; each box faces into the room
        // with its inner side.
        b.Box(new Vector3(0f, -WallT * 0.5f, midZ), new Vector3(2f * outX, WallT, spanZ), floor);
        b.Box(new Vector3(0f, CeilY + WallT * 0.5f, midZ), new Vector3(2f * outX, WallT, spanZ), ceil);
        for (int side = -1; side <= 1; side += 2) {
            b.Box(new Vector3(side * (RoomX + WallT * 0.5f), wallY, midZ), new Vector3(WallT, CeilY, spanZ), wall);
        }
        b.Box(new Vector3(0f, wallY, BackZ - WallT * 0.5f), new Vector3(2f * outX, CeilY, WallT), wall);

        // Window wall: four pieces around the opening. The part below stops at the sill's middle,
        // so the sill covers its top.
        float sillTop = SillBox.center.y + SillBox.extents.y;
        float sideW = outX - WinX;
        for (int side = -1; side <= 1; side += 2) {
            b.Box(new Vector3(side * (WinX + sideW * 0.5f), wallY, wallZ), new Vector3(sideW, CeilY, WallT), wall);
        }
        b.Box(new Vector3(0f, SillBox.center.y * 0.5f, wallZ), new Vector3(2f * WinX, SillBox.center.y, WallT), wall);
        b.Box(new Vector3(0f, (WinTop + CeilY) * 0.5f, wallZ), new Vector3(2f * WinX, CeilY - WinTop, WallT), wall);
        // Open frame in the opening (no glass, so the city shows through): rails, stiles and a
        // middle mullion.
        Color32 frame = C(200, 196, 186);
        float frameZ = WindowZ + 0.08f, openH = WinTop - sillTop, openY = (WinTop + sillTop) * 0.5f;
        b.Box(new Vector3(0f, sillTop + 0.03f, frameZ), new Vector3(2f * WinX, 0.06f, 0.05f), frame);
        b.Box(new Vector3(0f, WinTop - 0.03f, frameZ), new Vector3(2f * WinX, 0.06f, 0.05f), frame);
        for (int side = -1; side <= 1; side += 2) {
            b.Box(new Vector3(side * (WinX - 0.03f), openY, frameZ), new Vector3(0.06f, openH, 0.05f), frame);
        }
        b.Box(new Vector3(0f, openY, frameZ), new Vector3(0.05f, openH, 0.05f), frame);
        b.Box(SillBox.center, SillBox.extents * 2f, C(196, 192, 182));

        // Curtains: the collision boxes drawn as they are, each panel followed by its three darker
        // folds, on a rod just above their tops.
        List<Bounds> curtains = CurtainBoxes();
        for (int i = 0; i < curtains.Count; i++) {
            b.Box(curtains[i].center, curtains[i].extents * 2f, i % 4 == 0 ? C(112, 44, 40) : C(96, 36, 34));
        }
        b.Rod(new Vector3(-1.5f, CurtainTop + 0.025f, CurtainZ), new Vector3(1.5f, CurtainTop + 0.025f, CurtainZ), 0.012f, 8, C(60, 50, 40));

        // Worktop: its top surface exactly at TableTop, reaching past the mug and the candle,
        // on four legs.
        Color32 wood = C(112, 80, 54), legs = C(70, 50, 36);
        b.Box(new Vector3(0.05f, TableTop - 0.02f, 0.4f), new Vector3(1.5f, 0.04f, 1f), wood);
        for (int ix = 0; ix < 2; ix++) for (int iz = 0; iz < 2; iz++) {
            float lh = TableTop - 0.04f;
            b.Box(new Vector3(ix == 0 ? -0.64f : 0.74f, lh * 0.5f, iz == 0 ? -0.04f : 0.84f), new Vector3(0.05f, lh, 0.05f), legs);
        }

        // Candle holder on the worktop: a brass dish and socket, the candle and its wick up to
        // the flame.
        Color32 brass = C(150, 116, 58);
        b.Prism(CandleBase + new Vector3(0f, 0.006f, 0f), Vector3.up, 0.05f, 0.012f, 12, brass, true);
        b.Prism(CandleBase + new Vector3(0f, 0.022f, 0f), Vector3.up, 0.024f, 0.02f, 12, brass, true);
        float wickY = FlamePos.y - 0.025f;
        b.Prism(new Vector3(CandleBase.x, (CandleBase.y + 0.012f + wickY) * 0.5f, CandleBase.z), Vector3.up, 0.017f,
                wickY - CandleBase.y - 0.012f, 12, C(232, 222, 196), true);
        b.Rod(new Vector3(FlamePos.x, wickY, FlamePos.z), new Vector3(FlamePos.x, FlamePos.y - 0.01f, FlamePos.z), 0.0015f, 4, C(30, 26, 22));

        // Clock on the +x wall: the face's front at ClockCenter.x, just behind the hands, with a
        // dark rim and twelve hour marks.
        float clockBack = RoomX;
        b.Prism(new Vector3((ClockCenter.x + clockBack) * 0.5f, ClockCenter.y, ClockCenter.z), Vector3.right, 0.17f,
                clockBack - ClockCenter.x, 24, C(226, 222, 208), true);
        b.Prism(new Vector3(clockBack - 0.015f, ClockCenter.y, ClockCenter.z), Vector3.right, 0.18f, 0.03f, 24, C(40, 40, 44), true);
        for (int h = 0; h < 12; h++) {
            // Same sense as the hands: 3 o'clock lies toward -z.
            float a = h * 30f * Mathf.Deg2Rad, mark = h % 3 == 0 ? 0.022f : 0.012f;
            b.Box(ClockCenter + new Vector3(-0.0015f, Mathf.Cos(a) * 0.14f, -Mathf.Sin(a) * 0.14f),
                  new Vector3(0.003f, mark, mark), C(30, 30, 32));
        }
        roomMesh = b.Build("PG_KitchenRoom");
        Gfx.MeshObject(Root, roomMesh, Gfx.Lit(Color.white), "Room");   // white: vertex colors carry the paint

        // Ceiling lamp: a shade open below around the bulb at LampPos, lined inside so it shows
        // from beneath, on a cord from a ceiling rose.
        var l = new MeshBatch();
        Color32 shade = C(188, 160, 112);
        l.Frustum(LampPos + new Vector3(0f, 0.075f, 0f), Vector3.up, 0.2f, 0.06f, 0.15f, 16, shade, false, true);
        InnerCone(l, LampPos + new Vector3(0f, 0.149f, 0f), 0.059f, LampPos + new Vector3(0f, 0.001f, 0f), 0.199f, 16, C(230, 210, 160));
        l.Rod(LampPos + new Vector3(0f, 0.15f, 0f), new Vector3(LampPos.x, CeilY, LampPos.z), 0.004f, 6, C(30, 30, 30));
        l.Prism(new Vector3(LampPos.x, CeilY - 0.015f, LampPos.z), Vector3.up, 0.05f, 0.03f, 16, C(170, 164, 150), true);
        lampMesh = l.Build("PG_KitchenLamp");
        Gfx.MeshObject(Root, lampMesh, Gfx.Lit(Color.white), "LampShade");
    }

    /// <summary>How deep the curtain boxes reach into the window sill: the largest overlap of any
    /// box, taken on its shallowest axis; 0 when none touches it.</summary>
    public static float CurtainSillOverlap() {
        float deepest = 0f;
        foreach (Bounds c in CurtainBoxes()) {
            float dx = Overlap(c.center.x, c.extents.x, SillBox.center.x, SillBox.extents.x);
            float dy = Overlap(c.center.y, c.extents.y, SillBox.center.y, SillBox.extents.y);
            float dz = Overlap(c.center.z, c.extents.z, SillBox.center.z, SillBox.extents.z);
            deepest = Mathf.Max(deepest, Mathf.Min(dx, Mathf.Min(dy, dz)));
        }
        return deepest;
    }

    /// <summary>Overlap of two spans given by centre and half extent; negative when apart.</summary>
    static float Overlap(float ca, float ea, float cb, float eb) {
        return Mathf.Min(ca + ea, cb + eb) - Mathf.Max(ca - ea, cb - eb);
    }

    /// <summary>The lowest curtain bottom against the sill top, for the smoke check's text.</summary>
    public static string CurtainReport() {
        float bottom = float.MaxValue;
        foreach (Bounds c in CurtainBoxes()) bottom = Mathf.Min(bottom, c.center.y - c.extents.y);
        return "curtain bottom " + bottom.ToString("0.000") + " m, sill top " +
               (SillBox.center.y + SillBox.extents.y).ToString("0.000") + " m";
    }
} }
