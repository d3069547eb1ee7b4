/*
 * Lets the user edit one file's header comment in a text box. Load opens the library and reads the
 * comment from the constructor's path into the box. Save hands the box text back to the library,
 * and closing the window disposes the library object the form holds.
 */
using System;
using System.Windows.Forms;

namespace CommentEdit
{
    /// <summary>
    /// Main window: shows the header comment of the MDF file it was started with, and Save writes
    /// the edited text back into the file.
    /// </summary>
    class Form1 : Form
    {
        private readonly string filePath;
        private MDF4LibTest mdf = new MDF4LibTest();
        private TextBox commentBox = new TextBox();
        private Button saveButton = new Button();

        public Form1(string filePath)
        {
            this.filePath = filePath;
            Text = filePath;
            commentBox.Multiline = true;
            commentBox.ScrollBars = ScrollBars.Vertical;
            commentBox.Dock = DockStyle.Fill;
            saveButton.Text = "Save";
            saveButton.Dock = DockStyle.Bottom;
            saveButton.Click += SaveButton_Click;
            Controls.Add(commentBox);
            Controls.Add(saveButton);
            Load += Form1_Load;
            FormClosed += Form1_FormClosed;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The library must open before any read. On failure the window closes at once, which
            // still raises FormClosed and disposes the library object.
            if (!mdf.OpenLib())
            {
                MessageBox.Show("The MDF4 library could not be initialized.", Text);
                Close();
                return;
            }
            string comment = "";
            if (!mdf.ReadComment(filePath, ref comment))
            {
                MessageBox.Show("The comment could not be read.", Text);
                Close();
                return;
            }
            commentBox.Text = comment;
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // No path is passed here, so the save depends on the file that ReadComment opened
            // during Load. A failure only shows a message and leaves the text in the box.
            if (!mdf.SetComment(commentBox.Text))
            {
                MessageBox.Show("The comment could not be saved.", Text);
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            mdf.Dispose();
        }
    }
}
