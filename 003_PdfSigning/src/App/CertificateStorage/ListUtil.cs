namespace App.CertificateStorage
{
    using System;
    using System.Collections.Generic;

    /// <summary>Array filling and last-element helpers.</summary>
    internal static class ListUtil
    {
        public static void Fill<T>(T[] array, T value) { Array.Fill(array, value); }
        public static void Fill(byte[] array, int value) { Array.Fill(array, (byte)value); }
        public static void FillAll<T>(T[] array, T value) { Array.Fill(array, value); }
        public static void FillAll(byte[] array, int value) { Array.Fill(array, (byte)value); }

        /// <summary>The last element; an empty list throws ArgumentOutOfRangeException.</summary>
        public static object GetLast(ObjectList list) { return list[list.Count - 1]; }
        public static object Last(ObjectList list) { return list[list.Count - 1]; }
        public static T GetLastItem<T>(IList<T> list) { return list[list.Count - 1]; }
    }
}
