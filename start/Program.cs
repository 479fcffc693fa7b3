// Plays the game's part: starts the stand-in game with the built mod (assembly, modinfo.json, assets/) and the
// stand-in game data, plus an optional extra assets folder, then plays one player's tanning scenario.
using System;
using System.IO;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

// The game data is read from the gamedata folder beside the program, and the command-line args go
// on to GameHost as well.
string folder = AppContext.BaseDirectory;
GameHost game = new GameHost(folder, Path.Combine(folder, "gamedata"), args).Start();
BlockPos pos = new(0, 1, 0);

game.Player.Facing = BlockFacing.EAST;
game.Give(game.Stack("tanningbarrel:tanningbarrel-material-oak-tinbronze", 1, EnumItemClass.Block));
// A null result from Place counts as success and prints "placed", followed by the block code the
// server world now holds at pos.
Console.WriteLine($"> place oak/tinbronze barrel facing east: {game.Place(pos) ?? "placed"} {game.Server.World.GetBlock(pos).Code}");

game.Give(game.Stack("game:limewaterportion", 400));
game.RightClick(pos);
// This is true only when the block entity is a container whose inventory slot 16 is no longer
// empty after the right-click.
Console.WriteLine($"> pour 4 litres of limewater: {game.Server.World.GetBlockEntity(pos) is BlockEntityContainer be && !be.Inventory[16].Empty}");

game.Give(game.Stack("game:hide-raw", 2));
game.RightClick(pos);
// Single throws unless the right-click left exactly one dialog open.
GuiDialog dialog = game.Client.Gui.OpenedDialogs.Single();
// Clicking slot 0 moves the whole active hotbar stack, both hides, into it.
dialog.SingleComposer.GetSlotGrid("solidSlots").SlotClick(0);
Console.WriteLine("> put 2 raw hides in through the dialog; its contents text:\n" + dialog.SingleComposer.GetDynamicText("contentsText").Text);

// Single throws unless the composer holds exactly one text button.
dialog.SingleComposer.Elements.Values.OfType<GuiElementTextButton>().Single().Click();
bool accepted = ((tanningbarrel.BlockEntities.BETanningBarrel)game.Server.World.GetBlockEntity(pos)).Sealed;
Console.WriteLine($"> press seal: {(accepted ? "accepted" : "rejected")}, dialog open {dialog.IsOpened()}, block {game.Client.World.GetBlock(pos).Code}");

game.AdvanceHours(12);
Console.WriteLine("> after 12 hours, info text:\n" + game.Info(pos));
game.AdvanceHours(12);
Console.WriteLine($"> after 24 hours: block {game.Client.World.GetBlock(pos).Code}, info text:\n" + game.Info(pos));
