/*
 * Declares two data types used around fiscal printing. The first carries a fiscal document status
 * change, with the document and bill numbers, the status, a one-based attempt count and error,
 * success and waiting flags. The second records a printed fiscal document and ties it to its
 * RabbitMQ command type, its client and position tokens, its transaction and its source document.
 */
using NortaNor.Core;
using NortaNor.Core.ContextMenu;
using NortaNor.Core.StatusBar;
using LiteDB;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQCommunication;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using static NortaNor.Core.PaymentTerminal.PaymentTerminalService;

namespace NortaNor.Core.FiscalPrinter
{
    public class FiscalPrinterStatusChangedEventArgs
    {
        public FiscalPrinterStatusChangedEventArgs(string fiscalDocumentNumber, string billNumber, FiscalDocumentStatus fiscalDocumentStatus, int printIterator, bool isError = false, bool isSucces = false, bool isWainting = false)
        {
            FiscalDocumentNumber = fiscalDocumentNumber;
            // The constructor takes a zero-based print iterator and stores a one-based count:
            // iterator 0 gives attempt 1, and iterator 2 gives attempt 3.
            PrintAttemptCount = printIterator + 1;
            // All three flags default to false, so a caller sets only the ones that apply; nothing
            // here prevents more than one being true.
            IsError = isError;
            IsSucces = isSucces;
            IsWainting = isWainting;
            FiscalDocumentStatus = fiscalDocumentStatus;
            BillNumber = billNumber;
        }

        public string BillNumber { get; set; }

        public string FiscalDocumentNumber { get; set; }
        public int PrintAttemptCount { get; set; }
        public bool IsError { get; set; }
        public bool IsSucces { get; set; }
        public bool IsWainting { get; set; }
        public FiscalDocumentStatus FiscalDocumentStatus { get; set; }
    }

    internal class PrintedFiscalDocument
    {
        /// <summary>
        /// LiteDB's ObjectId type; by LiteDB convention, a property named Id is mapped as the
        /// document key.
        /// </summary>
        public ObjectId Id { get; set; }
        public string DocumentKey { get; set; }
        public RabbitMQCommandType CommandType { get; set; }
        public string ClientToken { get; set; }
        public string PositionToken { get; set; }
        public int FiscalDocumentId { get; set; }
        public int TransactionId { get; set; }
        public string TransactionFiscalDocumentNumber { get; set; }
        public string SourceDocumentNumber { get; set; }
        public string FiscalDocumentNumber { get; set; }
        public DateTime PrintedAt { get; set; }
    }
}
