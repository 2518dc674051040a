/*
 * Checks two formats the tools rely on, without a running game. Dialogue XML is read from the
 * Data/Tools folder next to the test binaries, once per language. Camera shots are serialized to a
 * string and parsed back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// The rules the developer tools rest on: the dialogue XML, the camera-shots file.
	/// </summary>
	public class ToolRuleTests
	{
		/// <summary>
		/// Inside this class, this static field hides the game's Data class.
		/// </summary>
		static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tools");

		[Fact]
		public void TheDialogueXmlGivesBoxesLinesOfOneLanguageWithTheAddOnScriptsAndGotosFarthestFromAnEndFirst()
		{
			Dialog en = new Dialog(Data, "en");
			Dialog.Box start = en["start"];
			Assert.Equal("guard01", start.Character);
			Assert.Equal("Hello", start.Feedback);
			Assert.False(start.Repetetive);
			// The line without an English text is left out; the comment in brackets is cut out.
			Dialog.Line line = Assert.Single(start.Lines);
			// The bracketed comment is cut out but both spaces around it stay, which leaves two
			// spaces.
			Assert.Equal("Good  day!", line.Text);
			Assert.Equal("start#1", line.AudioId);
			Assert.Equal("a = 1; b = 2", line.Script);
			Assert.Equal("c = 3", line.LocalizedScript);
			// "middle" comes before "the.end" because the gotos are ordered by distance from an
			// end, farthest first. The second goto keeps its condition.
			Assert.Equal(new[] { "middle", "the.end" }, start.Gotos.ConvertAll(g => g.GotoId));
			Assert.Equal("a == 1", start.Gotos[1].Condition);
			Assert.Equal(1, start.DistanceToExit);
			Assert.True(en["middle"].Repetetive);
			Assert.Equal("m1", en["middle"].Lines[0].AudioId);
			Assert.Equal("the+end#x 1", en["the.end"].Lines[0].AudioId);
			// An unknown box id gives null rather than throwing.
			Assert.Null(en["nowhere"]);

			Dialog de = new Dialog(Data, "de");
			Assert.Equal("Hallo", de["start"].Feedback);
			// German keeps a line that English had no text for, so it has two lines where English
			// has one.
			Assert.Equal(new[] { "Guten Tag!", "Nur deutsch." }, de["start"].Lines.ConvertAll(l => l.Text));
		}

		[Fact]
		public void CameraShotsAreWrittenAsTheyAreReadBack()
		{
			CameraSpline.CameraNode node = new CameraSpline.CameraNode();
			node.PanningTime = 1.5f;
			node.Position = new Vector3(120, 40.25f, -80);
			node.Orientation = new Quaternion(0.97325f, -0.22975f, 0, 0);
			node.FOVy = new Radian(0.8f);
			StringWriter file = new StringWriter();
			Location.SerializeCameraShot(file, "lever", new List<CameraSpline.CameraNode> { node, node });
			Location.SerializeCameraShot(file, "empty", new List<CameraSpline.CameraNode>());

			// Splitting on CRLF with empty entries dropped leaves one entry per shot, two here.
			string[] lines = file.ToString().Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(2, lines.Length);
			Assert.StartsWith("lever=", lines[0]);
			List<CameraSpline.CameraNode> read = Location.ParseCameraNodes("camera_shots.txt", lines[0].Substring("lever=".Length), 1);
			Assert.Equal(2, read.Count);
			Assert.Equal(1.5f, read[1].PanningTime);
			Assert.Equal(node.Position, read[1].Position);
			Assert.Equal(0.8f, read[1].FOVy.ValueRadians);
			// The orientation is compared to three decimal places rather than exactly.
			Assert.Equal(node.Orientation.x, read[1].Orientation.x, 3);
			Assert.Equal("empty=", lines[1]);
			// An empty shot is written as "empty=", and empty text parses back to an empty list.
			Assert.Empty(Location.ParseCameraNodes("camera_shots.txt", "", 2));
		}
	}
}
