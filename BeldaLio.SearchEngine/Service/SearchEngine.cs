/*
 * Hosts the search engine as a pausable Windows service named BeldaLio.SearchEngine and forwards
 * service control events to a single Search instance. OnStart creates the Search, checks the
 * licence and the database, and then starts searching. Stop and shutdown both hard-stop it, and
 * pause pauses it.
 */
using System;
using System.ServiceProcess;
using BeldaLio.AdvancedNetworkSearch.Config;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;

namespace BeldaLio.SearchEngine.Service
{
    public class SearchEngine : ServiceBase
    {
        private Search search;
        protected override void OnStart(string[] args)
        {
            search = new Search();
            // The key is only checked after EndOfTrial has passed, and a valid registration key
            // still lets the service start. An exception thrown from OnStart makes the service
            // fail to start.
            if (DateTime.Now > Configuration.EndOfTrial && !Configuration.RegisterKeyIsValid(Configuration.RegisterKey))
            {
                throw new Exception("Trial period expired");
            }
            // CreateDatabase runs only when the connection check fails, because && short-circuits.
            if (!Configuration.CheckDatabaseConnection() && !Configuration.CreateDatabase())
            {
                Configuration.WriteError("Error creating database");
                throw new Exception("Can't connect to database and can't create database. See Error.txt for more information");
            }
            search.StartSearch();
        }
        protected override void OnShutdown()
        {
            // search is assigned at the top of OnStart, before any check can throw, so it is set
            // whenever OnStart has run.
            search.HardStopSearch();
        }
        protected override void OnStop()
        {
            search.HardStopSearch();
        }
        protected override void OnPause()
        {
            search.PauseSearch();
        }
        protected override void OnContinue()
        {
            search.PauseSearch();
        }

        #region Designer

        private System.ComponentModel.IContainer components = null;

        public SearchEngine()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "BeldaLio.SearchEngine";
            CanPauseAndContinue = true;
        }
        #endregion
    }
}
