/*
 * These tests run StartPacking through Launcher on a temporary folder, then check which loose
 * files were consumed and which pack entries exist. Holds probes a pack for an entry, and Part
 * computes the split pack that a sprite or image file lands in. The cases cover: division packing
 * against original packing, deleting entries by writing empty files, names over the length limit
 * per server type, cancelling from a progress callback, and a corrupt index.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PRIRAVIO.Lineage1.Tests
{
    public class PackingTests
    {
        /// <summary>
        /// True when the pack holds an entry of that name; the probe leaves the pack on disk as it is.
        /// </summary>
        private static bool Holds(Launcher launcher, string pack, string name)
        {
            // The folder gets a trailing backslash, so the library joins pack file names onto it
            // with the Windows separator.
            PackingLibrary probe = new PackingLibrary(launcher.Folder + "\\", pack);
            // RemoveElement's result doubles as the membership test, and no WriteIndex follows it.
            bool holds = probe.RemoveElement(name);
            probe.FinalizeCommander();
            return holds;
        }

        // The split part a name goes to: the sum of its characters mod 16.
        private static string Part(string pack, string name)
        {
            // The D2 format pads to two digits. For example, "ab.spr" sums to 582, and 582 mod 16
            // is 6, giving "sprite06"; "cd.spr" sums to 586, giving "sprite10"; "i.img" sums to
            // 468, giving "image04".
            return pack + (name.Sum(c => c) % 16).ToString("D2");
        }

        [Fact]
        public void DivisionPackingPacksEachFolderAndAnEmptyFileRemovesItsEntry()
        {
            Launcher launcher = new Launcher();
            foreach (string name in new[] { "data/a.dat", "data/b.dat", "tile/t.til", "sprite/ab.spr", "sprite/cd.spr", "image/i.img", "ui/u.ui" })
            {
                Launcher.WriteFile(launcher.Folder, name, "bytes of " + name);
            }

            launcher.Run(launcher.Provider.StartPacking);

            // Assert.Single also checks that the finish callback fired exactly once.
            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.True(launcher.Provider.IsEndPacking());
            // The folders remain after packing, but every loose file in them has been consumed.
            Assert.All(new[] { "data", "tile", "sprite", "image", "ui" }, folder => Assert.Empty(Directory.GetFiles(launcher.PathOf(folder))));
            Assert.True(Holds(launcher, "data", "a.dat") && Holds(launcher, "data", "b.dat") && Holds(launcher, "tile", "t.til") && Holds(launcher, "ui", "u.ui"));
            Assert.True(Holds(launcher, Part("sprite", "ab.spr"), "ab.spr") && Holds(launcher, Part("image", "i.img"), "i.img"));
            // Sprite files go only to their split part, never to the single sprite pack.
            Assert.False(Holds(launcher, "sprite", "ab.spr"));
            // Seven files were written, so the final packing report reads 7 of 7.
            Assert.Equal(7, launcher.Packings.Last().currentOrderInTotalItems);
            Assert.Equal(7, launcher.Packings.Last().totalOrderInTotalItems);
            // Optimizing reports name the pack; data held two files, so the pack reports 2 of 2.
            Assert.Contains(launcher.Optimizings, info => info.message == "data" && info.currentOrderInCurrentItem == 2 && info.totalOrderInCurrentItem == 2);

            // An empty loose file marks its entry for removal.
            File.WriteAllText(launcher.PathOf("sprite/ab.spr"), "");
            File.WriteAllText(launcher.PathOf("data/a.dat"), "");
            launcher.Run(launcher.Provider.StartPacking);

            Assert.False(Holds(launcher, Part("sprite", "ab.spr"), "ab.spr"));
            Assert.False(Holds(launcher, "data", "a.dat"));
            Assert.True(Holds(launcher, Part("sprite", "cd.spr"), "cd.spr") && Holds(launcher, "data", "b.dat"));
            // The empty marker file is deleted after the removal.
            Assert.False(File.Exists(launcher.PathOf("sprite/ab.spr")));
        }

        [Fact]
        public void OriginalPackingTakesTextSurfAndIconIntoTheSpritePacks()
        {
            Launcher launcher = new Launcher();
            foreach (string name in new[] { "text/a.txt", "surf/s.srf", "icon/i.ico", "data/d.dat", "image/m.img" })
            {
                Launcher.WriteFile(launcher.Folder, name, "bytes of " + name);
            }
            // With this version, data and image are left as loose files, and no data.idx is
            // created.
            launcher.Provider.SetPackingVersion(PackingVersion.ORIGINAL_PACKING);

            launcher.Run(launcher.Provider.StartPacking);

            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
            Assert.True(Holds(launcher, "text", "a.txt"));
            // "s.srf" goes to sprite12 and "i.ico" goes to sprite02, under the same mod-16 rule.
            Assert.True(Holds(launcher, Part("sprite", "s.srf"), "s.srf") && Holds(launcher, Part("sprite", "i.ico"), "i.ico"));
            Assert.True(File.Exists(launcher.PathOf("data/d.dat")) && File.Exists(launcher.PathOf("image/m.img")));
            Assert.False(File.Exists(launcher.PathOf("data.idx")));
        }

        [Fact]
        public void AnEmptyFileAlsoRemovesTheEntryFromTheSingleSpritePack()
        {
            Launcher launcher = new Launcher();
            string old = launcher.PathOf("old.spr");
            File.WriteAllText(old, "packed before the split");
            // A single, unsplit sprite pack holding old.spr is built directly; && short-circuits,
            // so each later step runs only if the one before it succeeded.
            PackingLibrary single = new PackingLibrary(launcher.Folder + "\\", "sprite");
            Assert.True(single.CheckAndTransformIndex() && single.AddElement(old) && single.WriteIndex());
            single.FinalizeCommander();
            Assert.True(Holds(launcher, "sprite", "old.spr"));

            // The empty marker sits in the sprite folder, and it still removes the entry from the
            // single pack.
            Launcher.WriteFile(launcher.Folder, "sprite/old.spr", "");
            launcher.Run(launcher.Provider.StartPacking);

            Assert.False(Holds(launcher, "sprite", "old.spr"));
            Assert.Equal(FinishInfo.FinishState.DONE, Assert.Single(launcher.Finishes));
        }

        [Fact]
        public void ANameOverAHundredCharactersStaysAndIsReportedOnlyOnADevServer()
        {
            // One character over the limit.
            string longName = new string('n', PackingModule.MAX_FILE_NAME_LENGTH + 1);
            foreach (ServerType serverType in new[] { ServerType.LIVE_KOREA, ServerType.SANDBOX_BETA })
            {
                Launcher launcher = new Launcher();
                launcher.Provider.SetServerType(serverType);
                Launcher.WriteFile(launcher.Folder, "data/" + longName, "long");
                Launcher.WriteFile(launcher.Folder, "data/short.dat", "short");

                launcher.Run(launcher.Provider.StartPacking);

                // In both server types, the long-named file stays loose while the short one is
                // packed.
                Assert.True(File.Exists(launcher.PathOf("data/" + longName)));
                Assert.False(File.Exists(launcher.PathOf("data/short.dat")));
                // Only the sandbox server reports the long name as an error; the live server
                // reports nothing.
                Assert.Equal(serverType == ServerType.SANDBOX_BETA ? new[] { "EXCEED_FILE_NAME" } : new string[0], launcher.Errors());
            }
        }

        [Fact]
        public void StopPackingCancelsAtTheNextFolder()
        {
            Launcher launcher = new Launcher();
            Launcher.WriteFile(launcher.Folder, "data/a.dat", "a");
            Launcher.WriteFile(launcher.Folder, "tile/t.til", "t");
            // This replaces Launcher's recording callback; the first packing report stops the job,
            // so data is packed and tile is never reached.
            launcher.Provider.SetPackingProgress(info => launcher.Provider.StopPacking());

            launcher.Run(launcher.Provider.StartPacking);

            Assert.Equal(FinishInfo.FinishState.CANCELED, Assert.Single(launcher.Finishes));
            Assert.True(launcher.Provider.IsEndPacking());
            Assert.False(File.Exists(launcher.PathOf("data/a.dat")));
            Assert.True(File.Exists(launcher.PathOf("tile/t.til")));
            // Tile was never packed, so no tile.idx exists.
            Assert.False(File.Exists(launcher.PathOf("tile.idx")));
        }

        [Fact]
        public void ACorruptIndexFailsThePackAndKeepsItsFiles()
        {
            Launcher launcher = new Launcher();
            Launcher.WriteFile(launcher.Folder, "data/a.dat", "a");
            // An unreadable index makes the pack fail: the job halts with FAIL_TO_PACK and leaves
            // the loose file in place.
            File.WriteAllText(launcher.PathOf("data.idx"), "not an index");

            launcher.Run(launcher.Provider.StartPacking);

            Assert.Equal(FinishInfo.FinishState.HALT, Assert.Single(launcher.Finishes));
            Assert.Equal(new[] { "FAIL_TO_PACK" }, launcher.Errors());
            Assert.True(File.Exists(launcher.PathOf("data/a.dat")));
        }
    }
}
