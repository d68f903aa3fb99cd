/*
 * Converts between decibels and linear amplitude using 12000-entry lookup tables built once in the
 * static constructor. Inputs above each table's range fall back to MathF.
 */
using System;

namespace IxdaRia.DSP.Utils;

public static class FastMath
{
    /// <summary>
    /// Table resolution
    /// </summary>
    private const int TableSize = 12000; // 0.01dB per entry

    // -100 dB to 20 dB range
    private const float MinDb = -100f;
    private const float MaxDb = 20f;

    private static readonly float[] DbToLinearTable;
    private static readonly float[] LinearToDbTable;

    static FastMath()
    {
        DbToLinearTable = new float[TableSize];
        for (int i = 0; i < TableSize; i++)
        {
            // Entries are spaced 120/11999 dB apart, so entry 6000 is about −40.0 dB.
            float db = MinDb + (MaxDb - MinDb) * (i / (float)(TableSize - 1));
            DbToLinearTable[i] = MathF.Pow(10.0f, db / 20.0f);
        }

        LinearToDbTable = new float[TableSize];
        for (int i = 0; i < TableSize; i++)
        {
            // This table is spaced linearly in amplitude, so it is coarse near zero. Entry 1
            // (1/11999) is about −81.6 dB, and every input below that maps to entry 0, which holds
            // −100.
            float linear = i / (float)(TableSize - 1);
            LinearToDbTable[i] = linear > 1e-10f
                ? (20.0f * MathF.Log10(linear))
                : MinDb;
        }
    }

    public static float DbToLinear(float db)
    {
        // Anything at or below −100 dB becomes exactly 0.
        if (db <= MinDb) return 0.0f;
        if (db >= MaxDb) return MathF.Pow(10.0f, db / 20.0f);

        // The cast truncates, so lookups round down to the lower table entry.
        int index = (int)((db - MinDb) / (MaxDb - MinDb) * (TableSize - 1));

        return DbToLinearTable[index];
    }

    public static float LinearToDb(float linear)
    {
        if (linear <= 1e-10f) return MinDb;
        if (linear >= 1.0f) return 20.0f * MathF.Log10(linear);

        int index = (int)(linear * (TableSize - 1));

        return LinearToDbTable[index];
    }
}
