/*
 * Interop struct fixed at 8 bytes with an int type code; the nested Val overlays a float and three
 * pointer fields at offset 0, so each write replaces the others.
 */
using System;
using System.Runtime.InteropServices;

namespace PrinoNor.Client.Core.Models
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public unsafe struct AmiVar
    {
        public int Type;                          // データ 型 は 事前 に 定義 した もの
        [StructLayout(LayoutKind.Explicit, Size = 4)] public unsafe struct Val
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public float* Array;
            [FieldOffset(0)] public char* String;
            [FieldOffset(0)] public void* Disp;
        } 
    }
}
