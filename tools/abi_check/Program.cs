// Passes the command-line arguments to GameAnalysis.AbiCommand and exits with the code it returns.
return Port.Analysis.GameAnalysis.AbiCommand(args);
