/*
 * Names the four button kinds as an enum: Normal, Primary, Nav and Danger.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

enum ButtonKind { Normal, Primary, Nav, Danger }
