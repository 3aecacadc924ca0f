/*
 * Shows a list of people in a grid and lets the user add rows, remove the last row and export the
 * list as a spreadsheet or an HTML table. The first GET request seeds a six-column table of
 * strings that is kept in the session. Later postbacks from the add and remove buttons change that
 * same table and rebind the grid. The export button copies the table and the grid's cell text into
 * a one-sheet workbook, then sends the format picked in the radio list as the whole response.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using BELLAVAN.Spreadsheet;


namespace WebApplication1
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Kept in the user's session, so the table outlives each page instance and the click
        /// handlers on later postbacks see the rows built or added earlier by the same user.
        /// </summary>
        public DataTable table
        {
            get
            {
                // The table is created empty on first access, so callers never get null; Page_Load
                // gives it its columns.
                if (Session["table"] == null)
                    Session["table"] = new DataTable();
                return (DataTable)Session["table"];
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Clearing on a first request resets any table left in the session by an earlier
                // visit, so each fresh load starts from the five seed rows.
                table.Columns.Clear();
                table.Rows.Clear();

                // Columns.Add with only a name makes a string column, and the object arrays below
                // fill the columns by position, so their order must match this list.
                table.Columns.Add("N");
                table.Columns.Add("First Name");
                table.Columns.Add("Last Name");
                table.Columns.Add("Sex");
                table.Columns.Add("Birth Date");
                table.Columns.Add("Occupation");

                table.Rows.Add(new Object[]{
                    "1","Rodney","Johnson","M","06.07.1964","Adult literacy teacher"
                });
                table.Rows.Add(new Object[]{
                    "2","Connie","King","F","07.19.1989","Occupational health and safety technician"
                });
                table.Rows.Add(new Object[]{
                    "3","Steven","Gray","M","12.24.1977","Telephone repairer"
                });
                table.Rows.Add(new Object[]{
                    "4","Cynthia","Manigault","F","03.19.1969","Employee assistance plan manager"
                });
                table.Rows.Add(new Object[]{
                    "5","Gracie","Salas","F","07.26.1967","Heavy vehicle service technician"
                });

                // DataSource is not kept across postbacks, so every handler that changes the table
                // sets it again before DataBind.
                GridView1.DataSource = table;
                GridView1.DataBind();
            }
        }

        protected void Button1_Click1(object sender, EventArgs e)
        {
            // The number continues from the row count: with the five seed rows, the new row gets
            // 6. Button2 removes only the last row, so the numbers stay consecutive.
            int c_row = table.Rows.Count+1;
            // TextBox4 fills Sex and TextBox3 fills Birth Date, following the column order rather
            // than the control numbers.
            table.Rows.Add(new Object[]{
                 c_row.ToString(), TextBox1.Text, TextBox2.Text, TextBox4.Text, TextBox3.Text, TextBox5.Text
            });
            GridView1.DataSource = table;
            GridView1.DataBind();
        }

        protected void Button2_Click(object sender, EventArgs e)
        {
            // This is the index of the last row; on an empty table it is -1 and nothing is
            // removed.
            int c_row = table.Rows.Count-1;
            if (c_row >= 0) table.Rows.RemoveAt(c_row);
            GridView1.DataSource = table;
            GridView1.DataBind();
        }

        protected void Button3_Click(object sender, EventArgs e)
        {
            ExcelWorkbook excel = new ExcelWorkbook();
            ExcelWorksheet worksheet1 =  excel.Worksheets.Add("Employees");
            
            worksheet1.ReadFromDataTable(table);
            int i_row = this.GridView1.Rows.Count;
            int i_col = this.GridView1.Columns.Count;
            // Each grid cell's text is written over the worksheet cell at the same zero-based row
            // and column.
            for (int i = 0; i < i_row; i++)            
            {
                for (int j = 0; j < i_col; j++)             
                {
                    String S = GridView1.Rows[i].Cells[j].Text;
                    worksheet1.Cells[i,j].Value = S;
                }
            }
            // A value other than the four cases below matches nothing, so nothing is written and
            // the page renders as usual.
            String FType = RadioButtonList1.SelectedValue.ToUpper();
            switch (FType)
            {
                case "XLS":
                    Response.ContentType = "application/vnd.ms-excel";
                    Response.BinaryWrite(excel.WriteXLS().ToArray());
                    Response.Flush();
                    // Ending the response stops the page from rendering its own markup after the
                    // file bytes.
                    Response.End();
                    break;
                case "XLSX":
                    Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    Response.BinaryWrite(excel.WriteXLSX().ToArray());
                    Response.Flush();
                    Response.End();
                    break;
                case "CSV":
                    Response.ContentType = "text/comma-separated-values";
                    Response.BinaryWrite(excel.WriteCSV().ToArray());
                    Response.Flush();
                    Response.End();
                    break;
                case "HTML":
                    Response.ContentType = "text/html";
                    Response.Write("<table><tr>");
                    // Builds the table straight from the session data, with the column names as
                    // headers and every value HTML-encoded.
                    foreach (DataColumn column in table.Columns)
                        Response.Write("<th>" + HttpUtility.HtmlEncode(column.ColumnName) + "</th>");
                    Response.Write("</tr>");
                    foreach (DataRow row in table.Rows)
                    {
                        Response.Write("<tr>");
                        foreach (object value in row.ItemArray)
                            Response.Write("<td>" + HttpUtility.HtmlEncode(value) + "</td>");
                        Response.Write("</tr>");
                    }
                    Response.Write("</table>");
                    Response.Flush();
                    Response.End();
                    break;
            }
        }
    }
}
