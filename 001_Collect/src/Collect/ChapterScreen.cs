/*
 * Shows each story chapter as a chain of message-box pages. The first page is a large "Chapter N"
 * or "Epilogue" title, and the rest are runs of whole sentences that fit a fixed text box. The
 * first time a chapter is shown, GetSplitMessagePart splits it into pages and stores them in the
 * static SplitCache, keeping the uppercase placeholders. Every later page is read from that cache,
 * with the placeholders replaced by the selected dwarf's name and pronouns. Confirming or
 * cancelling a page closes it and opens a new screen for the next page, until the last page of the
 * chapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using Util;
using Collect.Menus;

namespace Collect
{
    class ChapterScreen : MessageBoxScreen
    {
        /// <summary>
        /// Index into Chapters and SplitCache; the same index carries through every page of the
        /// chain.
        /// </summary>
        readonly int ChapterIndex;
        /// <summary>
        /// Page within SplitCache[ChapterIndex]. Page 0 is always the title, so story text starts
        /// at 1.
        /// </summary>
        readonly int MessageIndex;
        /// <summary>
        /// Story text, one entry per chapter, with uppercase placeholders NAME, HE, HIM and HIS
        /// that are filled in per dwarf. The last entry is titled "Epilogue" instead of a chapter
        /// number. Inside these verbatim strings a doubled quote stands for a single quote
        /// character. Chapter 10 concatenates ChapterMonitoring.CoinsToUnlockHard when the type is
        /// initialized, so its value is fixed into the text at that point.
        /// </summary>
        public static string[] Chapters = new string[]
        {
        // Chapter 1
        @"
Long ago, the Dwarves under the mountain Dwyll lived like tiny kings. Their caves were
rich with Gold, and many Men eager to trade for it lived nearby. The Dwarves ate roasted 
chicken until they were very fat and drank fine ales until they were very drunk. 
And fearing Man's lust for Gold, they built strong defenses to protect themselves 
from the surface... but the Zombis came from right under their feet! 

The Dwarves fought to defend Dwyll, but swords and axes could not rip the Zombis apart 
fast enough. Facing extinction, the Dwarves quickly packed what they could and left their 
home, running through the caves as fast as their stubby legs would allow.
They escaped and founded New Dwyll, but all the Gold of Dwyll was left behind. 

New Dwyll did not have plentiful Gold like its namesake, so now Dwarves struggle every 
day to find bits of Gold to trade for their chickens and ale.
Recently, a few Dwarves traded Gold for a strange Man-made weapon. 
Dwarves are expert Metalsmiths, so this was unexpected. 
The weapon was not sharp, yet it could pierce armor. 
It had long reach and frightening accuracy. The Dwarves had discovered Guns. 

Rusti, the best Dwarf Metalsmith, then quickly reproduced and improved on Man's design.
Now, four Dwarves with Guns return to seek the lost riches of Dwyll.
A mountain of Gold awaits them, but to claim it they must paint the walls with Zombi blood!
",
        // Chapter 2
        @"
'Ah ha!' said NAME, 'Already I've struck Gold'! Dwyll was very large, so HE
was glad HE brought a Rod of Gold Dowsing to point HIM toward this Gold Coin. 
But HE knew the Rod does not work when more than one source of Gold was around.  
'Where is all the Gold of Dwyll'? HE pondered. Just then, the whole mountain began to rumble which 
gave NAME HIS answer. 
'Earthquakes,' HE thought, 'They cause Gold Coins we stored in the bedrock to dislodge and fall 
to the ground'! NAME realized that if HE listened closely HE could hear where Gold Coins were falling. 
Ready to chase down HIS fortune, HE grew more confident, completely forgetting about the Zombis.
",
        // Chapter 3
        @"
NAME had prepared to see HIS first Zombi today, but its hideously ugly form terrified HIM more than
expected. It was just so very, very ugly, as words cannot describe. 'You ugly son of an Orc, how 
could YOU defeat the mighty Dwarves of Dwyll?' HE shouted. NAME felt it appropriate to kill the Zombi
quickly, lest anyone else ever see its ugly face again.
",
        // Chapter 4
        @"
NAME barely made it back to New Dwyll. The few Gold Coins HE found did not ease his Zombi wounds,
and the Pistol HE brought was not as strong as HE expected. Rusti, who sold HIM the Pistol, also 
sold more powerful - and expensive - Guns. Preparing to part with HIS new Gold, NAME figured, 
'A stronger Gun will tear into these Zombis! Then I can get so much Gold from Dwyll, I'll 
be able to buy all the ale I can drink'!
",
        // Chapter 5
        @"
NAME would not again enter Dwyll unprepared. After visiting Rusti's Gun Shop HE acquired a
more powerful Gun to take back to the Zombis. NAME figured that after finding a few more Gold
Coins HE could buy the other Guns Rusti had for sale too. But with only one Gun vendor in town,
HE wondered if the prices Rusti charged HIM were fair.
",
        // Chapter 6
        @"
Rusti seemed quite happy to take more of NAME's Gold for another new Gun. 'If I had known you were
fighting in Dwyll all this time, I would have offered you some of my...' Rusti paused to 
make sure no one was listening. 'SECRET GEAR,' he finished. NAME was skeptical, but Rusti
refused to take no for an answer saying, 'I insist! You have no use for more Guns without some
of these enchanted accessories. Wouldn't you at least like to find Gold more easily?'
NAME tried to hide HIS interest, as Rusti continued, 'You simply MUST get the
Golden Dowsing Powder. It will refine your Rod of Gold Dowsing into a magnificent Golden
Rod of Gold Dowsing and allow it to find Coins no matter how many are around'! Still
worried about Rusti's motives, NAME decided trying one item was better than making an enemy of the
only Dwarf who sold Guns.
",
        // Chapter 7
        @"
It seemed Rusti was true to his word. Once NAME placed HIS hands upon the item HE instantly
felt its power surging through HIS stout Dwarf body. For a moment it felt too strong for NAME,
and HE looked around for a good place to vomit. Rusti saw HIS face turn green and let out a loud
guffaw, saying, 'Relax, my friend - here drink some water. After a few minutes these jitters will
subside, and you will be able to reenter Dwyll stronger than ever!' NAME drank some water and
left the shop. Pondering HIS return to Dwyll, HE hoped the Zombi fights would help HIM
forget the nausea that still lingered. 'Maybe I will just buy another Gun next time,' HE thought.
",
        // Chapter 8
        @"
Rusti and NAME were becoming good friends now, or at least Rusti had become very friendly toward
his best customer. As NAME paid for HIS fourth Gun, Rusti started up a conversation. 'Sure,
my Guns are already the best around, but lately I've been wondering if I can improve on the designs
even more. Guess I'm just a perfectionist'! NAME offered HIS Pistol to Rusti to
work on, but Rusti shook his head saying, 'No I don't have the supplies now. But
you're going to need something stronger soon. If you buy my last Gun, I will
have enough Gold to get what I need'. NAME was surprised that Rusti asked HIM that, and
considered objecting, but HE knew times were tough for Dwarves who could not face the perils
of Dwyll.
",
        // Chapter 9
        @"
Rusti seemed even more excited than normal to see NAME in the shop. 'Guess what?' he asked, not
giving NAME time to think of an answer, 'I did it! I can reinforce your Guns to make them fire
faster, aim more accurately, weigh less, and more! It was sure tough, but using the theories which
power my enchanted Gear, along with expert smelting, I balanced the elemental forces of the'... 
NAME lost focus, but congratulated HIMself for paying attention even that long. Not interested 
in the science behind these stronger Guns, HE thought only of how much better HE would kill Zombis.
'Pretty smart, I think,' Rusti concluded. NAME smiled and nodded, trying to simultaneously hide what
HE ignored and show HIS eagerness to buy. 

'Slow down,' Rusti cautioned, 'didn't you hear what I said
about the annealing process'? NAME shook HIS head as Rusti sighed, 'Ehh I'll put
it another way - A Gun's power can only be unlocked through intermediate upgrades.
I call them ""Levels"". Over time I can get all your Guns up to Level 4'. Of course, all of this seemed
unimportant to NAME, who just wanted to try out one of these new Guns as soon as possible.
",
        // Chapter 10
@"
Rusti wiped his hands, obviously proud of his work. He said, 'Now I'm sure you remember this from before,
but to get the strongest Guns I can make, you must bring each one through a series of upgrades - or
Levels, if you will. This Gun is now Level 2, and after two more upgrades it will be as strong as I can
make.' NAME frowned as HE contemplated the amount of Gold HE would need to continue upgrading HIS Guns. 
'The Zombis will die of old age before I can buy all these upgrades,' HE mumbled. Rusti grinned and said,
'I guess it's time for me to share my last secret with you. But this one could cost your life, so I need
to make sure you are a Gold-Gathering Master. When you have found " + ChapterMonitoring.CoinsToUnlockHard + @" Gold Coins total, I'll show you the path to riches and dangers beyond comprehension!'
",
        // Chapter 11 
        @"
Finally, NAME had satisfied the terms Rusti had set, and got him to reveal his secret. Rusti began, 'Well
done. Now, what I am about to tell you stays with you alone. As it turns out, Dwyll is at least twice as
large as most Dwarves believe. The part we all know - the part you have been exploring - contains many
clues to other parts of a much larger Dwyll. Unfortunately,' he began to trail off. 'Well, I have searched
long but only managed to unearth just one of these areas. It seems to have been built directly below the main area,
as a vacation home for wealthier Dwarves. You will find much more Gold there, but also find new Zombis more
fearsome than any you have yet encountered'. Rusti handed NAME a map leading to this new region, which was
labeled as, simply, 'HARD'.
",
        // Chapter 12
        @"
Not quite the change of pace HE was expecting, NAME was a bit disheartened. The new part of Dwyll looked the
same as the old, though Rusti was not joking about the stronger Zombis there. NAME was, however, happy to spend 
all the Gold HE had earned that day. HE knew HE would keep visiting Dwyll as long as it had Gold to offer HIM.
",
        // Chapter 13
        @"
Today was indeed a momentous occasion for NAME. Rusti shook HIS hand vigorously and said, 'I can't believe
how rich you've become. I have nothing else I can sell you - you cleaned me out right! I'll be here if you
ever want to talk about your equipment, but I can't make you any stronger now - it has to come from within you'.
NAME was looking forward to the wealth HE would finally be able to amass mining Dwyll's Gold.
With enough training and grit, HE thought, who knows how much Gold could be retrieved in a day! In fact, NAME 
decided HE would not be satisfied until HE can collect Gold better than any Dwarf and establish HIS legacy for all time.
"

        };
        /// <summary>
        /// Indexed by the player index from PlayerJoinScreen; index 2 ("Boomhildi") is the only one
        /// that gets she/her pronouns in GetSplitMessagePart.
        /// </summary>
        internal static readonly string[] DwarfNames = { "Ballin", "Blasti", "Boomhildi", "Lamp" };

        /// <summary>
        /// One page array per chapter, filled lazily on first use and shared by all screens. It
        /// holds placeholder text, so one split serves all four dwarves.
        /// </summary>
        static readonly string[][] SplitCache = new string[Chapters.Length][];
        /// <summary>
        /// Entry point from other code: starts at the title page (0) for the most recently selected
        /// player.
        /// </summary>
        public ChapterScreen(int chapterIndex)
            : this(chapterIndex, 0, PlayerJoinScreen.LastSelectedPlayerIx)
        {
        }
        /// <summary>
        /// The page text has to be computed in the base-constructor call, before any field is set,
        /// which is why GetSplitMessagePart is static and receives every value as a parameter.
        /// Fonts[3] is also the font it measures with.
        /// </summary>
        private ChapterScreen(int chapterIndex, int msgIndex, int nameIx) : base(GetSplitMessagePart(G.Inst.Fonts[3], chapterIndex, msgIndex, nameIx))
        {
            this.ChapterIndex = chapterIndex;
            this.MessageIndex = msgIndex;
            this.Font = G.Inst.Fonts[3];
            // Only the title page is drawn at scale 4; text pages keep the base screen's scale,
            // which the 600×420 measurement assumes.
            if(msgIndex == 0)
                this.TextScale = 4;

            TransitionOnTime = Utils.HalfSecond;
            TransitionOffTime = Utils.QuarterSecond;
        }
        public override void LoadContent()
        {
            base.LoadContent();
        }
        public override void HandleInput(InputState input)
        {
            PlayerIndex pix;
            // Select and cancel both advance the chain, so there is no way to skip the rest of a
            // chapter from here.
            if (input.IsMenuSelect(ControllingPlayer, out pix) ||
                input.IsMenuCancel(ControllingPlayer, out pix))
            {
                ExitScreen();
                // Opens the next page only while one remains. For a chapter split into title plus
                // 3 pages (Length 4), pages 0–2 each push a successor and page 3 just closes. The
                // player index is read again here rather than kept from the first page.
                if (MessageIndex < SplitCache[ChapterIndex].Length - 1)
                    Owner.AddScreen(new ChapterScreen(ChapterIndex, MessageIndex + 1, PlayerJoinScreen.LastSelectedPlayerIx), ControllingPlayer);
            }

            base.HandleInput(input);
        }
        static string GetSplitMessagePart(SpriteFont font, int chapterIndex, int msgIndex, int nameIx)
        {
            // The split runs once per chapter. Later calls, including those for other dwarves,
            // reuse the cached pages.
            if (SplitCache[chapterIndex] == null)
            {
                var endChars = ".?!".ToCharArray();

                var sentences = new List<string>();
                // Line breaks in the source text become single spaces. For example, "fall \nto"
                // becomes "fall to", and a bare "\n" between two words becomes one space.
                var chapText = (Chapters[chapterIndex].Replace("\r", "")).Replace("\n ", " ").Replace(" \n", " ").Replace("\n", " ");

                // end is the index just past the next '.', '?' or '!', so the punctuation stays
                // with its sentence. When no terminator is left, IndexOfAny returns -1 and end
                // becomes 0.
                int end = chapText.IndexOfAny(endChars) + 1;
                for (int start = 0; start < chapText.Length && start >= 0; )
                {
                    // end of 0 means no terminator remains, so whatever follows the last one
                    // (often just trailing spaces) becomes a final piece.
                    if (end <= 0)
                    {
                        sentences.Add(chapText.Substring(start));
                        break;
                    }
                    sentences.Add(chapText.Substring(start, end - start));
                    start = end;
                    end = chapText.IndexOfAny(endChars, end) + 1;
                }
                // The list is reused for the result pages, so the sentence pieces are moved out
                // first.
                var tempSplit = sentences.ToArray();
                sentences.Clear();
                // Page 0 is the title: index 0 gives "Chapter 1", and index 12, the last of the 13
                // entries, gives "Epilogue".
                if (chapterIndex == Chapters.Length - 1)
                    sentences.Add("Epilogue");
                else
                    sentences.Add("Chapter " + (chapterIndex + 1));

                string splitMessage = "";
                // Fills each page greedily. Sentences are appended in order until adding the next
                // one would make the box taller than 420 at width 600. That sentence then starts
                // the next page, because i is not advanced on break.
                for (int i = 0; i < tempSplit.Length; )
                {
                    // Only the sentence that opens a page is left-trimmed, so a page does not
                    // start with the space left over from the previous sentence's terminator.
                    tempSplit[i] = tempSplit[i].TrimStart();
                    for (; i < tempSplit.Length; i++)
                    {
                        // dont just use measureString here, because we need to measure the quoted text box version of the string
                        var tsm = splitMessage + tempSplit[i];
                        // tsm is a scratch copy passed by ref, so whatever MeasureTextBox does to
                        // it never reaches splitMessage, which gets the unmodified sentence.
                        var size = Utils.MeasureTextBox(font, ref tsm, 600f, 0);

                        if (size.Y > 420f)
                            break;

                        splitMessage += tempSplit[i];
                    }
                    // Trimming removes the space that follows the last sentence on the page.
                    sentences.Add(splitMessage.Trim());
                    splitMessage = "";
                }

                SplitCache[chapterIndex] = sentences.ToArray();
            }
            // Placeholders are replaced on every call, on a copy of the cached page. NAME goes
            // first, so "NAME's" becomes "Ballin's" for player 0.
            var chapMsgPart =  SplitCache[chapterIndex][msgIndex];
            chapMsgPart = chapMsgPart.Replace("NAME", DwarfNames[nameIx]);
            // The replacements are case-sensitive and match inside words. "HIMself" becomes
            // "himself" (or "herself" for index 2), while the ordinary word "He" in chapter 10 is
            // left alone.
            chapMsgPart = chapMsgPart.Replace("HE", nameIx == 2 ? "she" : "he");
            chapMsgPart = chapMsgPart.Replace("HIM", nameIx == 2 ? "her" : "him");
            chapMsgPart = chapMsgPart.Replace("HIS", nameIx == 2 ? "her" : "his");
            return chapMsgPart;
        }
    }
}
