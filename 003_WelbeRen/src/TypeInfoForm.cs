/*
 * Shows the members of one reflected type in a window, as reported by a TypeGenerator built from
 * that type. There is one tab and one detail list view each for properties, fields, methods and
 * events. The constructor first builds the controls, then walks each TypeGenerator collection in
 * turn and adds a row per entry. Rows with a skip reason are painted red, and each list's columns
 * are resized to their content once it is filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace WelbeRen
    {
    public class TypeInfoForm : Form
        {
        /// <summary>
        /// The type passed to the constructor; its FullName becomes the window title.
        /// </summary>
        protected Type mType;

        private Panel panel1;
        private Label label1;
        private TabControl tabControl1;
        private TabPage tabProps;
        private TabPage tabFields;
        private TabPage tabMethods;
        private TabPage tabEvents;
        private ListView lstvProps;
        private ColumnHeader colPropsName;
        private ColumnHeader colPropsSkipReason;
        private ColumnHeader colPropsType;
        private ListView lstvFields;
        private ColumnHeader colFieldsName;
        private ColumnHeader colFieldsType;
        private ColumnHeader colFieldsSkipReason;
        private ListView lstvMethods;
        private ColumnHeader colMethodName;
        private ColumnHeader colMethodReturnType;
        private ColumnHeader colMethodsParams;
        private ColumnHeader colMethodSkipReason;
        private ListView lstvEvents;
        private ColumnHeader colEventsName;
        private ColumnHeader colEventsSkipReason;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent must run before the loops, because the list views are null until it
        /// creates them. The title is set after it, since InitializeComponent overwrites Text with
        /// the form's name.
        /// </summary>
        public TypeInfoForm(Type aType)
            {
            // A null aType throws at the FullName read below.
            this.mType = aType;
            //
            this.InitializeComponent();
            //
            this.Text = this.mType.FullName;

            TypeGenerator myTG = new TypeGenerator(aType);

            //------------------------------------------------------------
            foreach (TypeGenerator.CTPropInfo aCTPropInfo in myTG.Props.All())
                {
                // Subitem order must match the column order set in InitializeComponent: Name,
                // Type, Skip Reason.
                var myLVI = this.lstvProps.Items.Add(new ListViewItem(
                      new string[] {
                          aCTPropInfo.Name,
                          aCTPropInfo.PropInfo.PropertyType.ToString(),
                          aCTPropInfo.SkipReason,
                          }));
                // A non-null SkipReason turns the row red; null leaves the default colour.
                if (aCTPropInfo.SkipReason != null)
                    myLVI.ForeColor = Color.Red;
                }

            //------------------------------------------------------------
            this.lstvProps.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Fields yields key/value pairs, and the key, not the FieldInfo, fills the Name
            // column.
            foreach (var myKeyValPair in myTG.Fields)
                {
                var fieldName = myKeyValPair.Key;
                var aCTFieldInfo = myKeyValPair.Value;
                //
                var myLVI = this.lstvFields.Items.Add(new ListViewItem(
                      new string[] {
                          fieldName,
                          aCTFieldInfo.FieldInfo.FieldType.ToString(),
                          aCTFieldInfo.SkipReason,
                          }));
                if (aCTFieldInfo.SkipReason != null)
                    myLVI.ForeColor = Color.Red;
                }
            this.lstvFields.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);

            foreach (EventGen aEventGen in myTG.Events)
                {
                var myLVI = this.lstvEvents.Items.Add(new ListViewItem(
                    new string[] {
                        aEventGen.Name,
                        aEventGen.SkipReason,
                        }));
                if (aEventGen.SkipReason != null)
                    myLVI.ForeColor = Color.Red;
                }
            this.lstvEvents.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            
            // Methods maps to inner dictionaries; the outer keys are ignored, and every inner
            // entry becomes one row named by its inner key.
            foreach (Dictionary<string, TypeGenerator.CTMethodInfo> aDictMethodName2CTMethods in myTG.Methods.Values)
                {
                foreach (var aKeyValPair in aDictMethodName2CTMethods)
                    {
                    var aCTMethodInfo = aKeyValPair.Value;
                    //
                    var aMB = aCTMethodInfo.MethodBase;
                    // Stays empty for a MethodBase that is not a MethodInfo, such as a
                    // ConstructorInfo, which has no ReturnType.
                    var myRetTypeName = "";
                    if (aMB is MethodInfo)
                        {
                        var myMI = (MethodInfo) aMB;
                        myRetTypeName = myMI.ReturnType.ToString();
                        }
                    //
                    StringBuilder mySB = new StringBuilder();
                    // Each parameter is prefixed with ", ". For example, (System.Int32 x,
                    // System.String s) builds ", System.Int32 x, System.String s".
                    foreach (var aParam in aMB.GetParameters())
                        mySB.Append(", " + aParam.ParameterType.ToString() + " " + aParam.Name);
                    // Strips the leading ", " from the first entry. With no parameters the length
                    // is 0, so Remove is skipped; calling it on an empty builder would throw.
                    if (mySB.Length > 0)
                        mySB = mySB.Remove(0, 2);

                    // Order matches the columns Name, Return Type, Parameters, Skip Reason.
                    string[] myLVIContent = new [] {
                        aKeyValPair.Key, myRetTypeName, mySB.ToString(), aCTMethodInfo.SkipReason,
                        };

                    var myLVI = this.lstvMethods.Items.Add(new ListViewItem(myLVIContent));
                    if (aCTMethodInfo.SkipReason != null)
                        myLVI.ForeColor = Color.Red;
                    }
               }
            this.lstvMethods.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
            {
            // The container is disposed only on an explicit Dispose call, not during finalization;
            // base.Dispose then releases the form and its child controls.
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
            {
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabProps = new System.Windows.Forms.TabPage();
            this.lstvProps = new System.Windows.Forms.ListView();
            this.colPropsName = new System.Windows.Forms.ColumnHeader();
            this.colPropsSkipReason = new System.Windows.Forms.ColumnHeader();
            this.tabFields = new System.Windows.Forms.TabPage();
            this.lstvFields = new System.Windows.Forms.ListView();
            this.colFieldsName = new System.Windows.Forms.ColumnHeader();
            this.colFieldsSkipReason = new System.Windows.Forms.ColumnHeader();
            this.tabMethods = new System.Windows.Forms.TabPage();
            this.lstvMethods = new System.Windows.Forms.ListView();
            this.colMethodName = new System.Windows.Forms.ColumnHeader();
            this.colMethodReturnType = new System.Windows.Forms.ColumnHeader();
            this.colMethodsParams = new System.Windows.Forms.ColumnHeader();
            this.colMethodSkipReason = new System.Windows.Forms.ColumnHeader();
            this.tabEvents = new System.Windows.Forms.TabPage();
            this.lstvEvents = new System.Windows.Forms.ListView();
            this.colEventsName = new System.Windows.Forms.ColumnHeader();
            this.colEventsSkipReason = new System.Windows.Forms.ColumnHeader();
            this.colPropsType = new System.Windows.Forms.ColumnHeader();
            this.colFieldsType = new System.Windows.Forms.ColumnHeader();
            this.panel1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabProps.SuspendLayout();
            this.tabFields.SuspendLayout();
            this.tabMethods.SuspendLayout();
            this.tabEvents.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(741, 100);
            this.panel1.TabIndex = 0;
            this.panel1.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(34, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(95, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Here for future use";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabProps);
            this.tabControl1.Controls.Add(this.tabFields);
            this.tabControl1.Controls.Add(this.tabMethods);
            this.tabControl1.Controls.Add(this.tabEvents);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 100);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(741, 389);
            this.tabControl1.TabIndex = 1;
            // 
            // tabProps
            // 
            this.tabProps.Controls.Add(this.lstvProps);
            this.tabProps.Location = new System.Drawing.Point(4, 22);
            this.tabProps.Name = "tabProps";
            this.tabProps.Padding = new System.Windows.Forms.Padding(3);
            this.tabProps.Size = new System.Drawing.Size(733, 363);
            this.tabProps.TabIndex = 0;
            this.tabProps.Text = "Properties";
            this.tabProps.UseVisualStyleBackColor = true;
            // 
            // lstvProps
            // 
            this.lstvProps.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colPropsName,
            this.colPropsType,
            this.colPropsSkipReason});
            this.lstvProps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvProps.HideSelection = false;
            this.lstvProps.Location = new System.Drawing.Point(3, 3);
            this.lstvProps.Name = "lstvProps";
            this.lstvProps.Size = new System.Drawing.Size(727, 357);
            this.lstvProps.TabIndex = 0;
            this.lstvProps.UseCompatibleStateImageBehavior = false;
            this.lstvProps.View = System.Windows.Forms.View.Details;
            // 
            // colPropsName
            // 
            this.colPropsName.Text = "Name";
            this.colPropsName.Width = 241;
            // 
            // colPropsSkipReason
            // 
            this.colPropsSkipReason.Text = "Skip Reason";
            this.colPropsSkipReason.Width = 200;
            // 
            // tabFields
            // 
            this.tabFields.Controls.Add(this.lstvFields);
            this.tabFields.Location = new System.Drawing.Point(4, 22);
            this.tabFields.Name = "tabFields";
            this.tabFields.Padding = new System.Windows.Forms.Padding(3);
            this.tabFields.Size = new System.Drawing.Size(733, 363);
            this.tabFields.TabIndex = 1;
            this.tabFields.Text = "Fields";
            this.tabFields.UseVisualStyleBackColor = true;
            // 
            // lstvFields
            // 
            this.lstvFields.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colFieldsName,
            this.colFieldsType,
            this.colFieldsSkipReason});
            this.lstvFields.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvFields.HideSelection = false;
            this.lstvFields.Location = new System.Drawing.Point(3, 3);
            this.lstvFields.Name = "lstvFields";
            this.lstvFields.Size = new System.Drawing.Size(727, 357);
            this.lstvFields.TabIndex = 1;
            this.lstvFields.UseCompatibleStateImageBehavior = false;
            this.lstvFields.View = System.Windows.Forms.View.Details;
            // 
            // colFieldsName
            // 
            this.colFieldsName.Text = "Name";
            this.colFieldsName.Width = 241;
            // 
            // colFieldsSkipReason
            // 
            this.colFieldsSkipReason.Text = "Skip Reason";
            this.colFieldsSkipReason.Width = 200;
            // 
            // tabMethods
            // 
            this.tabMethods.Controls.Add(this.lstvMethods);
            this.tabMethods.Location = new System.Drawing.Point(4, 22);
            this.tabMethods.Name = "tabMethods";
            this.tabMethods.Size = new System.Drawing.Size(733, 363);
            this.tabMethods.TabIndex = 2;
            this.tabMethods.Text = "Methods";
            this.tabMethods.UseVisualStyleBackColor = true;
            // 
            // lstvMethods
            // 
            this.lstvMethods.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colMethodName,
            this.colMethodReturnType,
            this.colMethodsParams,
            this.colMethodSkipReason});
            this.lstvMethods.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvMethods.HideSelection = false;
            this.lstvMethods.Location = new System.Drawing.Point(0, 0);
            this.lstvMethods.Name = "lstvMethods";
            this.lstvMethods.Size = new System.Drawing.Size(733, 363);
            this.lstvMethods.TabIndex = 1;
            this.lstvMethods.UseCompatibleStateImageBehavior = false;
            this.lstvMethods.View = System.Windows.Forms.View.Details;
            // 
            // colMethodName
            // 
            this.colMethodName.Text = "Name";
            this.colMethodName.Width = 116;
            // 
            // colMethodReturnType
            // 
            this.colMethodReturnType.Text = "Return Type";
            this.colMethodReturnType.Width = 100;
            // 
            // colMethodsParams
            // 
            this.colMethodsParams.Text = "Parameters";
            // 
            // colMethodSkipReason
            // 
            this.colMethodSkipReason.Text = "Skip Reason";
            this.colMethodSkipReason.Width = 129;
            // 
            // tabEvents
            // 
            this.tabEvents.Controls.Add(this.lstvEvents);
            this.tabEvents.Location = new System.Drawing.Point(4, 22);
            this.tabEvents.Name = "tabEvents";
            this.tabEvents.Size = new System.Drawing.Size(733, 363);
            this.tabEvents.TabIndex = 3;
            this.tabEvents.Text = "Events";
            this.tabEvents.UseVisualStyleBackColor = true;
            // 
            // lstvEvents
            // 
            this.lstvEvents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colEventsName,
            this.colEventsSkipReason});
            this.lstvEvents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvEvents.HideSelection = false;
            this.lstvEvents.Location = new System.Drawing.Point(0, 0);
            this.lstvEvents.Name = "lstvEvents";
            this.lstvEvents.Size = new System.Drawing.Size(733, 363);
            this.lstvEvents.TabIndex = 1;
            this.lstvEvents.UseCompatibleStateImageBehavior = false;
            this.lstvEvents.View = System.Windows.Forms.View.Details;
            // 
            // colEventsName
            // 
            this.colEventsName.Text = "Name";
            this.colEventsName.Width = 241;
            // 
            // colEventsSkipReason
            // 
            this.colEventsSkipReason.Text = "Skip Reason";
            this.colEventsSkipReason.Width = 200;
            // 
            // colPropsType
            // 
            this.colPropsType.Text = "Type";
            // 
            // colFieldsType
            // 
            this.colFieldsType.Text = "Type";
            // 
            // TypeInfoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(741, 489);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel1);
            this.Name = "TypeInfoForm";
            this.Text = "TypeInfoForm";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabProps.ResumeLayout(false);
            this.tabFields.ResumeLayout(false);
            this.tabMethods.ResumeLayout(false);
            this.tabEvents.ResumeLayout(false);
            this.ResumeLayout(false);

            }
        #endregion
        }
    }
