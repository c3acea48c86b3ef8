/*
 * Holds private static state: four byte tables, a jagged table of rows, three work buffers and a
 * text field, plus a fixed 32-bit constant and a 16-byte block size.
 */
namespace App
{
    public static class CipherTables
    {

        private const uint Magic = 0x20684C10;

        private const int BlockSize = 16;


        private static byte[] tableA;

        private static byte[] tableB;
        private static byte[] tableC;
        private static byte[] tableD;


        private static byte[][] tableRows;

        private static byte[] workA;
        private static byte[] workB;
        private static byte[] workC;


        private static string text;
    }
}
