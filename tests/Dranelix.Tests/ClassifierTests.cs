/*
 * Trains the shared Classifier singleton on three short texts for each of SPAM (casino), COMM
 * (shop) and HAM (programming), then checks how unseen texts are classified, how explicit per-URL
 * marks win and are undone, that a SaveData/LoadData round trip keeps both kinds of data, and how
 * IncludeChars handles bad definitions. Each test that needs a known start state first calls
 * Env.EmptyClassifier. That call returns the same singleton in the state Main leaves it in when
 * there is no learned data file. The IncludeChars setting test runs in a new application domain
 * through Isolated, so its settings and statics cannot leak into the other tests.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using Category = Dranelix.Classifier.Category;

namespace Dranelix.Tests
{
	public class ClassifierTests
	{
		static readonly string[] casino = {
			"Win money now at the online casino: free bonus, jackpot slots and poker",
			"Casino jackpot! Claim your free bonus and win big money at our slots",
			"Best online casino bonus: play poker and slots, win the jackpot money" };
		static readonly string[] shop = {
			"Buy cheap laptops in our shop: order online, free shipping, best price",
			"Shop for shoes online: low price, order today, free delivery on every order",
			"Order books at our online shop: discount price and fast shipping" };
		static readonly string[] programming = {
			"C# tutorial: classes, methods and exceptions explained with code examples",
			"How to use asynchronous sockets in C#: BeginReceive and EndReceive explained",
			"Understanding generics and collections in C# code with examples" };

		/// <summary>
		/// An empty classifier that has learned three examples of each category.
		/// </summary>
		public static Classifier Trained()
		{
			// c is the process-wide singleton, so Trained rebuilds its learned state on each call
			// instead of creating a separate instance.
			Classifier c = Env.EmptyClassifier();
			for (int i = 0; i < 3; i++)
			{
				// Each example gets its own URL, so the new URLs used in the checks carry no
				// explicit mark and their results come from the learned words alone.
				c.MarkAsCategory("http://casino" + i + ".example/", casino[i], Category.SPAM);
				c.MarkAsCategory("http://shop" + i + ".example/", shop[i], Category.COMM);
				c.MarkAsCategory("http://code" + i + ".example/", programming[i], Category.HAM);
			}
			return c;
		}

		/// <summary>
		/// The probability and info outputs are dropped; only the category and whether it came from
		/// an explicit mark matter to these checks.
		/// </summary>
		static Category Classify(Classifier c, string url, string text, out bool isExplicit)
		{
			double prob;
			string info;
			return c.GetCategory(url, text, out isExplicit, out prob, out info);
		}

		[Fact]
		public void Learned_categories_classify_new_texts()
		{
			Classifier c = Trained();
			bool isExplicit;
			// The URL was never marked, so isExplicit is false and SPAM comes from the casino
			// words shared with the training texts.
			Assert.Equal(Category.SPAM, Classify(c, "http://new1.example/", "Free casino slots: win the jackpot and bonus money playing poker", out isExplicit));
			Assert.False(isExplicit);
			Assert.Equal(Category.COMM, Classify(c, "http://new2.example/", "Order a new laptop in our shop today: best price and free shipping", out isExplicit));
			Assert.Equal(Category.HAM, Classify(c, "http://new3.example/", "C# code examples: exceptions, methods and classes explained", out isExplicit));
			// None of these words occur in any training text, so no category is picked and the
			// result is UNKNOWN.
			Assert.Equal(Category.UNKNOWN, Classify(c, "http://new4.example/", "weather forecast for the next seven days", out isExplicit));
		}

		[Fact]
		public void Long_text_products_go_through_frexp_and_still_classify()
		{
			Classifier c = Env.EmptyClassifier();
			StringBuilder words = new StringBuilder();
			// 120 distinct tokens, each learned only as spam by the loop below.
			for (int i = 0; i < 120; i++)
				words.Append(" jackpot" + i);
			// a token seen in 30 spam examples gets about 0.993, and 100 of them multiply
			// (1 - p) below 1e-200
			for (int i = 0; i < 30; i++)
				c.MarkAsCategory("http://spam" + i + ".example/", words.ToString(), Category.SPAM);
			bool isExplicit;
			double prob;
			string info;
			Assert.Equal(Category.SPAM, c.GetCategory("http://new.example/", words.ToString(), out isExplicit, out prob, out info));
			// The info text starts with the category name, which shows the very small products
			// still gave a usable SPAM result.
			Assert.StartsWith("Spam (", info);
		}

		[Fact]
		public void Explicit_mark_wins_moves_between_categories_and_neutral_undoes_it()
		{
			Classifier c = Trained();
			string url = "http://www.casino.example/";
			bool isExplicit;
			// A text the trained data calls SPAM, marked HAM under a new URL: the explicit mark
			// outweighs the words.
			c.MarkAsCategory(url, casino[0], Category.HAM);
			Assert.Equal(Category.HAM, Classify(c, url, casino[0], out isExplicit));
			Assert.True(isExplicit);
			c.MarkAsCategory(url, casino[0], Category.COMM);
			Assert.Equal(Category.COMM, Classify(c, url, casino[0], out isExplicit));
			Assert.True(isExplicit);
			// Removing the mark hands the decision back to the learned words, which still say
			// SPAM, and isExplicit becomes false.
			c.MarkAsNeutral(url, casino[0]);
			Assert.Equal(Category.SPAM, Classify(c, url, casino[0], out isExplicit));
			Assert.False(isExplicit);
		}

		[Fact]
		public void Learned_data_survives_SaveData_and_LoadData()
		{
			Classifier c = Trained();
			// An explicit mark with empty text, so the later check can only pass through the saved
			// mark.
			c.MarkAsCategory("http://www.casino.example/", "", Category.COMM);
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			c.SaveData(file);
			// Resets the singleton c between save and load, so anything it knows after LoadData
			// must have come from the file.
			Env.EmptyClassifier();
			c.LoadData(file);
			File.Delete(file);
			bool isExplicit;
			Assert.Equal(Category.COMM, Classify(c, "http://www.casino.example/", "", out isExplicit));
			Assert.True(isExplicit);
			Assert.Equal(Category.SPAM, Classify(c, "http://new.example/", "Free casino slots: win the jackpot and bonus money playing poker", out isExplicit));
		}

		/// <summary>
		/// Reaches the protected IncludeChars setter.
		/// </summary>
		class IncludeCharsSetter : Classifier
		{
			/// <summary>
			/// Static protected members are reachable from a subclass, so this nested class exposes
			/// the setter to the tests.
			/// </summary>
			public static void Set(string value) { IncludeChars = value; }
		}

		[Fact]
		public void IncludeChars_setter_rejects_malformed_definitions_with_its_messages()
		{
			Env.EmptyClassifier();
			// The reported position is the zero-based index of the space in "a b;c".
			Assert.Equal("IncludeChars must not contain spaces (one found at position 1).",
				Assert.Throws<ApplicationException>(() => IncludeCharsSetter.Set("a b;c")).Message);
			Assert.Equal("IncludeChars ends with an incomplete entry.",
				Assert.Throws<ApplicationException>(() => IncludeCharsSetter.Set("a-z;ab")).Message);
			Assert.StartsWith("IncludeChars has an invalid entry at position 2:",
				Assert.Throws<ApplicationException>(() => IncludeCharsSetter.Set("a-zb")).Message);
			Assert.StartsWith("IncludeChars has an invalid entry at position 2:",
				Assert.Throws<ApplicationException>(() => IncludeCharsSetter.Set("ab;c")).Message);
		}

		/// <summary>
		/// Runs inside the new domain. LoadData on a missing file throws FileNotFoundException,
		/// which leaves the classifier as Main would. The result string records whether '#' and 'ä'
		/// are included and whether the marked URL was classified explicitly.
		/// </summary>
		static void ClassifyWithTheSettings()
		{
			Isolated.Start();
			Classifier c = Classifier.GetClassifier();
			try { c.LoadData("missing.xml"); } catch (FileNotFoundException) { }
			c.MarkAsCategory("http://casino.example/", "casino jackpot", Category.SPAM);
			bool isExplicit;
			Classify(c, "http://casino.example/", "casino jackpot", out isExplicit);
			Isolated.Result(c.IsCharIncluded('#') + " " + c.IsCharIncluded('\u00e4') + " " + isExplicit);
		}

		[Fact]
		public void Absent_or_malformed_IncludeChars_setting_leaves_the_default_set_in_force()
		{
			// The run without any setting and the run with the malformed "a-z;ab" give the same
			// result, so a bad setting does not replace the default character set.
			Assert.Equal("False True True", Isolated.Run(ClassifyWithTheSettings));
			Assert.Equal("False True True", Isolated.Run(ClassifyWithTheSettings, "IncludeChars", "a-z;ab"));
		}
	}
}
