/*
 * Maps an account and character to a save path under a per-world folder, and runs one progression
 * request against that file. The file is read, with a missing file or folder meaning a new
 * character, then decoded, its budget raised to what was earned, the request applied, and the
 * result re-encoded. A write happens only when the text changed. It goes to a uniquely named
 * temporary file that is then moved or replaced onto the target, and a `finally` deletes any
 * leftover temporary file, so a failed write leaves the old file as it was.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalnetra
{
    // Each character's own file, under a folder named for the world.
    //
    // Every save replaces the file whole through a staged copy. The name joins
    // a hash of the account to the character's id.
    internal static class CharacterStore
    {
        public static string PathFor(string root, long world, string account, long character)
        {
            using (var sha = SHA256.Create())
            {
                // The SHA-256 digest prints as 64 uppercase hex digits once the dashes are
                // stripped, so the account text itself never appears in the path.
                var user = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(account)))
                    .Replace("-", "");
                // "X16" pads to a fixed 16 hex digits, and a negative id prints in two's
                // complement, for example -1 becomes FFFFFFFFFFFFFFFF.
                return Path.Combine(root, world.ToString("X16"), user + "-" + character.ToString("X16") + ".txt");
            }
        }

        // The file is rewritten only when its canonical form differs, and a new
        // file is only created once the character has picked a role.
        public static Progression Process(string path, int earned, int branch, int target)
        {
            string raw;
            try { raw = File.ReadAllText(path); }
            catch (FileNotFoundException) { raw = null; }
            catch (DirectoryNotFoundException) { raw = null; }
            // Malformed text makes Decode throw, which leaves the call before any write, so a
            // corrupt file is never overwritten here.
            var model = raw == null ? new Progression() : Progression.Decode(raw);
            // The stored budget only rises: an earned value lower than the stored one changes
            // nothing.
            model.Budget = Math.Max(model.Budget, earned);
            model.Apply(branch, target);
            var fresh = model.Encode();
            if (raw != fresh && (raw != null || model.Role != 0))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(staged, fresh);
                    // A new file is moved into place because File.Replace needs the destination to
                    // exist already.
                    if (raw == null) File.Move(staged, path); else File.Replace(staged, path, null);
                }
                finally { if (File.Exists(staged)) File.Delete(staged); }
            }
            return model;
        }
    }
}
