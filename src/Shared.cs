/*
 * Small value types for grid layout: Pt holds an X/Z point, CellPos a cell index, and CellRect an
 * inclusive cell range whose centre and size are scaled by 6 per cell.
 */
using UnityEngine;

namespace SelvoVio
{
    // Маленькие общие типы для клеточной планировки.
    public struct Pt
    {
        public float X;
        public float Z;
        public Pt(float x, float z) { this.X = x; this.Z = z; }
    }

    public struct CellPos
    {
        public int X;
        public int Z;
        public CellPos(int x, int z) { this.X = x; this.Z = z; }
    }

    public struct CellRect
    {
        public int X0, Z0, X1, Z1;
        public CellRect(int x0, int z0, int x1, int z1)
        {
            this.X0 = x0; this.Z0 = z0; this.X1 = x1; this.Z1 = z1;
        }

        /// <summary>
        /// Bounds are inclusive, hence the +1: X0=0, X1=1 gives centre X 6 and SizeX 12.
        /// </summary>
        public Pt Center => new Pt((this.X0 + this.X1 + 1) * 0.5f * 6f, (this.Z0 + this.Z1 + 1) * 0.5f * 6f);
        public float SizeX => (this.X1 - this.X0 + 1) * 6f;
        public float SizeZ => (this.Z1 - this.Z0 + 1) * 6f;
    }
}
