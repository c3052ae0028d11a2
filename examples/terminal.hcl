Terminal
  Start : 1
    Ready
      Mode : idle
  Pay : 4
    Store : 1
      Amount : #Amount
    Set
      #Label : <C: "Pay", <W: separator>, #Amount>
    Send
      To : #Display
        Show
          Text : #Label
      To : #Printer, _, <Wanted: #Amount>
        Print
          Text : #Label
          Copies : 2
    Raise
      Paid
        Amount : #Amount
  Confirm : 130
    Verify
      Card : 10
        Entry : 1
          Code : <L: 1, 2>
        Raise
          Accepted
            Reason : <g: cards, reasons, ?event.Code>
      Cash : 11
        Entry : 1
          Sum.Length : <M: [1, 8]>
        Raise
          ?event
      Other : -
        #Retries <- <D: #Retries>
        #Retries : <M: [0, 3]>
        Raise
          Retry
