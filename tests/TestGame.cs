using System;
using System.IO;
using System.Linq;
using GameStandIn;
using tanningbarrel.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace tanningbarrel.Tests;

/// <summary>Starts the stand-in game with the built mod, as the start does, and plays a player's steps.</summary>
public static class TestGame
{
    public static readonly string Folder = AppContext.BaseDirectory;
    public static readonly BlockPos Pos = new(0, 1, 0);

    /// <summary>With an edit, the game starts from a copy of the mod's files and game data that the edit changes.</summary>
    public static GameHost Start(Action<string> edit = null, params string[] extraAssetFolders)
    {
        string folder = Folder;
        if (edit != null)
        {
            folder = Directory.CreateTempSubdirectory("tanningbarrel").FullName;
            foreach (string file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).Where(f => f.Contains("assets") || f.Contains("gamedata")))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(Folder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            foreach (string file in new[] { "modinfo.json", "tanningbarrel.dll" }) File.Copy(Path.Combine(Folder, file), Path.Combine(folder, file));
            edit(folder);
        }
        return new GameHost(folder, Path.Combine(folder, "gamedata"), extraAssetFolders).Start();
    }

    /// <summary>A started game with an oak/tinbronze barrel placed at Pos by a player facing east.</summary>
    public static GameHost WithBarrel()
    {
        GameHost game = Start();
        game.Player.Facing = BlockFacing.EAST;
        game.Give(game.Stack("tanningbarrel:tanningbarrel-material-oak-tinbronze", 1, EnumItemClass.Block));
        Assert.Null(game.Place(Pos));
        return game;
    }

    public static BETanningBarrel Barrel(this GameHost game) => (BETanningBarrel)game.Server.World.GetBlockEntity(Pos);
    public static BETanningBarrel ClientBarrel(this GameHost game) => (BETanningBarrel)game.Client.World.GetBlockEntity(Pos);

    public static void Pour(this GameHost game, string liquid, float litres)
    {
        game.Give(game.Stack("game:" + liquid, (int)(litres * 100)));
        game.RightClick(Pos);
    }

    /// <summary>Sends the standard move packet that the dialog's slot grid sends.</summary>
    public static void Put(this GameHost game, int slotId, string code, int count)
    {
        game.Give(game.Stack("game:" + code, count));
        game.Client.Network.SendBlockEntityPacket(Pos, InventoryNetworkUtil.MoveIntoSlot, InventoryNetworkUtil.MoveData(slotId, count));
    }

    public static void Seal(this GameHost game) => game.Client.Network.SendBlockEntityPacket(Pos, TanningBarrelPacketIds.SealRequest);

    /// <summary>Pours 2 litres of limewater, puts one raw hide in slot 0 and seals.</summary>
    public static void SealBatch(this GameHost game)
    {
        game.Pour("limewaterportion", 2);
        game.Put(0, "hide-raw", 1);
        game.Seal();
    }

    public static GuiDialog Dialog(this GameHost game) => game.Client.Gui.OpenedDialogs.SingleOrDefault();

    public static string Text(this GuiDialog dialog, string key) => dialog.SingleComposer.GetDynamicText(key).Text;

    public static string Code(this ItemSlot slot) => slot.Empty ? null : slot.Itemstack.Collectible.Code.Path + " x" + slot.StackSize;
}
