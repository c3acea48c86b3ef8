/*
 * Declares a class holding one shared static Random instance.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;

namespace App
{
    public class RandomSource
    {
        private static Random random = new Random();
    }
}
