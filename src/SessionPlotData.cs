/*
 * Plain data holders that tie a session number to position records, either one record at a time or
 * as a list with a point name and session time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Models;
using Microsoft.Win32;
using BaselineSolver.Views;

namespace BaselineSolver
{
    internal class PosRecordWithSession
    {
        public MainWindow.PosRecord Record { get; set; }
        public int SessionNo { get; set; }
    }

    internal class SessionDataForPlot
    {
        /// <summary>
        /// Nothing here keeps SessionNo unique.
        /// </summary>
        public int SessionNo { get; set; }
        public string PointName { get; set; }
        public List<MainWindow.PosRecord> Records { get; set; }
        public DateTime SessionTime { get; set; }
    }
}
