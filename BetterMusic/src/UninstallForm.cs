using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Confirms an uninstall. DeletePreferences asks to delete the data folder too.
/// </summary>
internal class UninstallForm : Form {
  private readonly CheckBox deleteData;

  public UninstallForm(string exe, string installDir) {
    Text = "卸载 B·Music";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(460, 200);
    Font = new Font("Microsoft YaHei UI", 9.5f);
    try { Icon = Icon.ExtractAssociatedIcon(exe); } catch {}

    Label text = new Label();
    text.Text = "确定要卸载 B·Music 吗？\n\n程序文件夹会被删除：\n" + installDir;
    text.Bounds = new Rectangle(20, 16, 420, 90);
    text.AutoEllipsis = true;
    deleteData = new CheckBox();
    deleteData.Text = "同时删除偏好设置、歌词缓存和登录状态";
    deleteData.Bounds = new Rectangle(20, 112, 420, 26);
    Button ok = new Button();
    ok.Text = "卸载";
    ok.DialogResult = DialogResult.OK;
    ok.Bounds = new Rectangle(256, 152, 88, 32);
    Button cancel = new Button();
    cancel.Text = "取消";
    cancel.DialogResult = DialogResult.Cancel;
    cancel.Bounds = new Rectangle(352, 152, 88, 32);
    Controls.AddRange(new Control[] { text, deleteData, ok, cancel });
    AcceptButton = ok;
    CancelButton = cancel;
  }

  public bool DeletePreferences {
    get { return deleteData.Checked; }
  }
}
