another app on the watch
