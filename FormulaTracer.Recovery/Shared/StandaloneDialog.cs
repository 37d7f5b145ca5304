/*
 * Builds a small modal message box in code. Show displays information or a warning with a single
 * OK button, and Confirm displays Yes and No and returns true only for Yes. ShowCore sizes the
 * form to the measured text, chooses Russian or English button captions from the UI culture, and
 * centres the form on its owner or on the screen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FormulaTracer.Shared
{
    internal static class StandaloneDialog
    {
        internal static void Show(string message,string title,
            bool warning=false,IWin32Window owner=null){
            ShowCore(message,title,false,warning,owner);}
        internal static bool Confirm(string message,string title,IWin32Window owner=null){
            return ShowCore(message,title,true,false,owner)==DialogResult.Yes;}
        private static DialogResult ShowCore(string message,string title,bool question,
            bool warning,IWin32Window owner){
            // Called every time so the dialog is styled even on Main's command-line paths, which
            // run before the form setup enables visual styles.
            Application.EnableVisualStyles();
            string text=message??string.Empty;
            // Unlike Localized, this check is an exact, case-sensitive match on "ru".
            bool ru=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ru";
            // The form does not dispose fonts assigned to it, so they are released after it.
            using(Font font=new Font("Segoe UI",9F))
            using(Font iconFont=new Font("Segoe UI Semibold",17F,FontStyle.Regular))
            using(Form form=new Form()){
                form.Text=title??"Trace Logic";
                form.Font=font;
                form.BackColor=Color.White;
                form.FormBorderStyle=FormBorderStyle.FixedDialog;
                form.MaximizeBox=false;
                form.MinimizeBox=false;
                form.ShowInTaskbar=false;
                form.StartPosition=owner==null?FormStartPosition.CenterScreen:
                    FormStartPosition.CenterParent;
                // Text is measured with wrapping at 370 pixels, with a 44-pixel minimum. For
                // example, text 60 pixels high gives a client height of max(142, 152) = 152, with
                // the buttons at 116.
                int textHeight=Math.Max(44,TextRenderer.MeasureText(text,form.Font,
                    new Size(370,1000),TextFormatFlags.WordBreak).Height);
                form.ClientSize=new Size(470,Math.Max(142,textHeight+92));
                Label icon=new Label{
                    Text=question?"?":warning?"!":"i",
                    BackColor=Color.FromArgb(230,241,250),
                    ForeColor=Color.FromArgb(0,103,192),
                    Font=iconFont,
                    TextAlign=ContentAlignment.MiddleCenter,
                    Bounds=new Rectangle(20,21,30,30)};
                form.Controls.Add(icon);
                Label body=new Label{
                    Text=text,
                    ForeColor=Color.FromArgb(30,30,30),
                    Bounds=new Rectangle(60,19,390,textHeight+8)};
                form.Controls.Add(body);
                int buttonTop=form.ClientSize.Height-36;
                Button primary=new Button{
                    Text=question?(ru?"Да":"Yes"):(ru?"ОК":"OK"),
                    DialogResult=question?DialogResult.Yes:DialogResult.OK,
                    Bounds=new Rectangle(question?274:366,buttonTop,84,24)};
                form.Controls.Add(primary);
                form.AcceptButton=primary;
                if(question){
                    Button no=new Button{
                        Text=ru?"Нет":"No",
                        DialogResult=DialogResult.No,
                        Bounds=new Rectangle(366,buttonTop,84,24)};
                    form.Controls.Add(no);
                    form.CancelButton=no;
                }else form.CancelButton=primary;
                return owner==null?form.ShowDialog():form.ShowDialog(owner);
            }
        }
    }
}
